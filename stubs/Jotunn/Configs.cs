// Stand-in for Jotunn's item, piece and requirement configs: what a custom item or piece is called,
// where it is made and what it costs.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>False: the item's recipe is built disabled.</summary>
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        /// <summary>
        /// Here a list that outside code can only add to through AddRequirement; Jotunn's
        /// Requirements is a public array property that can be assigned.
        /// </summary>
        internal List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();

        public void AddRequirement(string item, int amount, int amountPerLevel = 0)
            => Requirements.Add(new RequirementConfig(item, amount, amountPerLevel));
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        internal List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }
}
