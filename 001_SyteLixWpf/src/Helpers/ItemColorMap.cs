/*
 * Maps colour class names to hex colour strings, returning white whenever the name is blank or not
 * in the table.
 */
namespace SyteLix.Wpf.Helpers
{
    public static class ItemColorMap
    {
        private const string DefaultColor = "#FFFFFF"; // white

        /// <summary>
        /// Trims and lowercases the input before the lookup, so " W3-Food-Apple " resolves to
        /// #8DB600.
        /// </summary>
        public static string GetHexColor(string colorClassName)
        {
            if (string.IsNullOrWhiteSpace(colorClassName))
                return DefaultColor;

            // The dictionary uses the default case-sensitive string comparer, so keys are
            // reachable only if they are written in lowercase.
            if (!Colors.TryGetValue(colorClassName.Trim().ToLower(), out var hex))
                return DefaultColor;

            return hex;
        }

        /// <summary>
        /// The dictionary is public and mutable, so any entry added or changed elsewhere affects
        /// every later GetHexColor call. Mango and orange share #FFA500, so two different classes
        /// can give the same colour.
        /// </summary>
        public static readonly Dictionary<string, string> Colors = new()
        {
            { "w3-food-apple", "#8DB600" },
            { "w3-food-apricot", "#FBCEB1" },
            { "w3-food-avocado", "#568203" },
            { "w3-food-banana", "#FFE135" },
            { "w3-food-blueberry", "#4F86F7" },
            { "w3-food-cherry", "#8B0000" },
            { "w3-food-cranberry", "#9F000F" },
            { "w3-food-grape", "#6F2DA8" },
            { "w3-food-kiwi", "#8EE53F" },
            { "w3-food-lemon", "#FFF44F" },
            { "w3-food-lime", "#BFFF00" },
            { "w3-food-mango", "#FFA500" },
            { "w3-food-orange", "#FFA500" },
            { "w3-food-peach", "#FFCBA4" },
            { "w3-food-pear", "#D1E231" },
            { "w3-food-pistachio", "#93C572" },
            { "w3-food-plum", "#8E4585" },
            { "w3-food-pomegranate", "#C0392B" },
            { "w3-food-raspberry", "#E30B5C" },
            { "w3-food-strawberry", "#FC5A8D" },
            { "w3-food-aspargus", "#7BA05B" },
            { "w3-food-aubergine", "#614051" },
            { "w3-food-carrot", "#ED9121" },
            { "w3-food-mushroom", "#C8AD7F" },
            { "w3-food-olive", "#708238" },
            { "w3-food-pea", "#90EE90" },
            { "w3-food-pumpkin", "#FF7518" },
            { "w3-food-squash", "#F2A104" },
            { "w3-food-tomato", "#E63946" },
            { "w3-food-butter", "#FFF3B0" },
            { "w3-food-chocolate", "#7B3F00" },
            { "w3-food-coffee", "#4B3621" },
            { "w3-food-egg", "#FFF9C4" },
            { "w3-food-mint", "#98FF98" },
            { "w3-food-mustard", "#FFDB58" },
            { "w3-food-saffron", "#F4C430" },
            { "w3-food-salmon", "#FA8072" },
            { "w3-food-spearmint", "#3EB489" },
            { "w3-food-wheat", "#F5DEB3" },
            { "w3-food-wine", "#722F37" }
        };

    }
}
