/*
 * Turns an undo run's JSON options string into a run id and a hard-delete flag, returning defaults
 * instead of throwing when the input is empty or malformed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs
{
    /// <summary>Parses the options stored on an undo run.</summary>
    public static class MigrationUndoOptions
    {
        public const string UndoRunIdKey = "UndoRunId";
        public const string HardDeleteKey = "UndoHardDelete";

        public static (int UndoRunId, bool HardDelete) Read(string optionsJson)
        {
            if (string.IsNullOrWhiteSpace(optionsJson))
                return (0, false);

            try
            {
                var jsonObject = JObject.Parse(optionsJson);
                // Missing keys default independently, so {"UndoRunId":42} yields (42, false).
                return (jsonObject.Value<int?>(UndoRunIdKey) ?? 0, jsonObject.Value<bool?>(HardDeleteKey) ?? false);
            }
            catch (JsonException)
            {
                return (0, false);
            }
        }
    }
}
