/*
 * Lists high-speed sample rates in ascending order, with implicit values zero through eight.
 */
namespace Peldenor.Cake.Sensors
{
    public enum PX409HighSpeedSampleRate
    {
        Sps5, Sps10, Sps20, Sps40, Sps80, Sps160, Sps320, Sps640, Sps1000
    }
}
