/*
 * Runs each supported USB product class in turn. For each class it takes the first detected
 * device, initializes it, prints its firmware name, version and one reading, and disposes it at
 * the end of its using block. For PX409Usbh and LC411Usbh it also attaches PrintReadings, streams
 * for about 100 ms and then stops.
 */
using System;
using System.Linq;
using System.Threading;
using Peldenor.Products.Usb;

namespace Peldenor.Products.Usb.Example
{
  /// <summary>
  /// For each product class: detects the devices, initializes the first one found, prints its
  /// firmware name and version and a reading; the two high-speed ones also stream for a moment.
  /// </summary>
  internal static class Program
  {
    private static void Main()
    {
      // FirstOrDefault gives null when no device is detected. A using block accepts a null
      // resource and then skips Dispose, so the null check inside guards every call.
      using (IRUsb ir = IRUsb.DetectDevices().FirstOrDefault())
      {
        if (ir != null)
        {
          ir.Initialize();
          Console.WriteLine("IR-USB     {0} {1}: {2} °C", ir.FirmwareName, ir.FirmwareVersion, ir.ReadTemperatureCelsius());
        }
      }

      using (RHUsb rh = RHUsb.DetectDevices().FirstOrDefault())
      {
        if (rh != null)
        {
          rh.Initialize();
          Console.WriteLine("RH-USB     {0} {1}: {2} %RH", rh.FirmwareName, rh.FirmwareVersion, rh.ReadRelativeHumidity());
        }
      }

      using (TJUsb tj = TJUsb.DetectDevices().FirstOrDefault())
      {
        if (tj != null)
        {
          tj.Initialize();
          Console.WriteLine("TJ-USB     {0} {1}: {2} °C", tj.FirmwareName, tj.FirmwareVersion, tj.ReadTemperatureCelsius());
        }
      }

      using (UtcUsb utc = UtcUsb.DetectDevices().FirstOrDefault())
      {
        if (utc != null)
        {
          utc.Initialize();
          Console.WriteLine("UTC-USB    {0} {1}: {2} °C", utc.FirmwareName, utc.FirmwareVersion, utc.ReadTemperatureCelsius());
        }
      }

      using (PX409Usb px = PX409Usb.DetectDevices().FirstOrDefault())
      {
        if (px != null)
        {
          px.Initialize();
          Console.WriteLine("PX409-USB  {0} {1}: {2}", px.FirmwareName, px.FirmwareVersion, px.ReadPressure());
        }
      }

      using (PX409Usbh pxh = PX409Usbh.DetectDevices().FirstOrDefault())
      {
        if (pxh != null)
        {
          pxh.Initialize();
          Console.WriteLine("PX409-USBH {0} {1}: {2} {3}", pxh.FirmwareName, pxh.FirmwareVersion, pxh.ReadPressure(), pxh.Units);
          // Subscribing before StartStreaming lets the first batch of readings reach
          // PrintReadings.
          pxh.ReadingsReceived += PrintReadings;
          pxh.StartStreaming();
          // The main thread only waits here. Readings arrive through the event while it sleeps,
          // then StopStreaming ends the stream before the using block disposes the device.
          Thread.Sleep(100);
          pxh.StopStreaming();
        }
      }

      using (LC411Usbh lc = LC411Usbh.DetectDevices().FirstOrDefault())
      {
        if (lc != null)
        {
          lc.Initialize();
          Console.WriteLine("LC411-USBH {0} {1}: {2} {3}", lc.FirmwareName, lc.FirmwareVersion, lc.ReadLoad(), lc.Units);
          lc.ReadingsReceived += PrintReadings;
          lc.StartStreaming();
          Thread.Sleep(100);
          lc.StopStreaming();
        }
      }
    }

    private static void PrintReadings(object sender, ReadingsReceivedEventArgs e)
    {
      // Joins the batch with single spaces, so readings 14.7 and 14.8 print as "  streamed: 14.7
      // 14.8".
      Console.WriteLine("  streamed: {0}", string.Join(" ", e.Readings));
    }
  }
}
