/*
 * Carries the five passing fields that the console tool copies out of each SDK passing, so
 * Newtonsoft.Json writes them under fixed property names.
 */
using Newtonsoft.Json;

public class TracksidePassing
{
    [JsonProperty(PropertyName = "Strength")]
    public double Strength { get; set; }
    [JsonProperty(PropertyName = "LoopID")]
    public uint LoopID { get; set; }
    [JsonProperty(PropertyName = "TransponderID")]
    public uint TransponderID { get; set; }
    [JsonProperty(PropertyName = "UTCTime")]
    public long UTCTime { get; set; }
    [JsonProperty(PropertyName = "Hits")]
    public ushort Hits { get; set; }
}
