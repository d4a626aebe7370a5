/*
 * Exposes a device's firmware name and version as plain strings.
 */
namespace Peldenor.Cake.Sensors
{
    public interface IFirmwareDescription
    {
        string FirmwareName { get; }
        string FirmwareVersion { get; }
    }
}
