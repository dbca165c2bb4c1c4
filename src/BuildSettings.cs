using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace core.nuke
{
    public enum TargetTypes
    {
        NuGet,
        Installer,
        Docker
    }

    /// <summary>
    /// The target of buildSettings.json; an Installer target has no properties beyond its Type.
    /// </summary>
    public class TargetProperties
    {
        public TargetTypes Type { get; set; }
    }

    public class NuGetProperties : TargetProperties
    {
        public string Url { get; set; }
        public string ApiKey { get; set; }
    }

    public class DockerProperties : TargetProperties
    {
        public string DockerRegistry { get; set; }
        public string ImageName { get; set; }
        public string DockerFile { get; set; }
    }

    /// <summary>
    /// The contents of buildSettings.json, which lies next to the solution.
    /// </summary>
    public class BuildSettings
    {
        private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

        public string Solution { get; set; }
        public string UploadPackageName { get; set; }
        public List<string> Projects { get; set; } = new();

        [JsonIgnore]
        public TargetProperties Target { get; set; }

        /// <summary>
        /// Reads the settings; the Target's "Type" chooses the class its properties are read into.
        /// </summary>
        public static BuildSettings FromJson(string json)
        {
            JsonNode node = JsonNode.Parse(json);
            BuildSettings settings = node.Deserialize<BuildSettings>(Options);
            JsonNode target = node["Target"];

            settings.Target = target["Type"].Deserialize<TargetTypes>(Options) switch
            {
                TargetTypes.NuGet => target.Deserialize<NuGetProperties>(Options),
                TargetTypes.Docker => target.Deserialize<DockerProperties>(Options),
                _ => target.Deserialize<TargetProperties>(Options)
            };

            return settings;
        }
    }
}
