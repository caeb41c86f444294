/*
 * Outcomes of a buy attempt and the kinds of purchase.
 */
namespace Einherjar.Core
{
    public enum BuyResult { Ok, NotEnoughEchoes, AtCap, NotEligible }
    public enum Purchase { FlaskCharge, FlaskPotency, Rebirth, Respec, BuyBack }
}
