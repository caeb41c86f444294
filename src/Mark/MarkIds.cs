/*
 * Converts a ZDOID to "UserID:ID" text and back, with ZDOID.None as the empty string and any
 * malformed text parsing to None.
 */
namespace Einherjar.Mark
{
    // A ZDOID as text, so it fits in one string field.
    public static class MarkIds
    {
        public static string ToText(ZDOID id) => id.IsNone() ? "" : $"{id.UserID}:{id.ID}";

        public static ZDOID Parse(string text)
        {
            var parts = (text ?? "").Split(':');
            return parts.Length == 2 && long.TryParse(parts[0], out var user) && uint.TryParse(parts[1], out var id)
                ? new ZDOID(user, id)
                : ZDOID.None;
        }
    }
}
