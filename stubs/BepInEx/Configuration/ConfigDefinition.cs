// Stands in for BepInEx's ConfigDefinition and ConfigDescription: a setting's section and key, and its help text.
namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}
