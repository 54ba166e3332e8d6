/*
 * Holds a loop ID and noise value serialized as loop status JSON.
 */
using Newtonsoft.Json;

public class TracksideLoopStatus
{
    [JsonProperty(PropertyName = "LoopID")]
    public uint LoopID { get; set; }
    [JsonProperty(PropertyName = "NoiseTranx")]
    public double NoiseTranx { get; set; }
}
