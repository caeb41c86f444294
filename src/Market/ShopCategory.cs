/*
 * Categories that shop entries are grouped under.
 */
namespace Einherjar.Market
{
    public enum ShopCategory { Weapons, Armor, Ammo, Tools, Food, Materials, Special }
}
