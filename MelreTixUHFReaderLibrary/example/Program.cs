// Example: connect to a MelreTix UHF reader over TCP, print product code, firmware version and one inventory.
// Usage: dotnet run --project MelreTixUHFReaderLibrary/example -- <ip> <port> <deviceId>
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;
using ZentaVan.Library.Senders;

// Runs one session against a reader: parses ip, port and device id from the arguments and connects
// over TCP. It then asks for the product code, the firmware version and an inventory, and prints
// each result or its MessageCode and Message. It disconnects at the end and returns 0 only when
// all three calls succeed. It returns 1 when the connection fails or any call fails, and 2 when
// the arguments are missing or not integers.
if (args.Length < 3 || !int.TryParse(args[1], out int port) || !int.TryParse(args[2], out int deviceId))
{
    Console.Error.WriteLine("usage: Example <ip> <port> <deviceId>");
    return 2;
}

var reader = new DefaultUhfReaderManager(new SenderConfigTcp(deviceId, args[0], port), null);
if (!reader.Connect())
{
    Console.Error.WriteLine($"cannot connect to {args[0]}:{port}");
    return 1;
}

var product = reader.GetProductCode();
Console.WriteLine(product.Success ? $"Product code: {product.Data}" : $"Product code: error {product.MessageCode} {product.Message}");

var firmware = reader.GetFirmwareVersion();
Console.WriteLine(firmware.Success ? $"Firmware version: {firmware.Data!.Version}" : $"Firmware version: error {firmware.MessageCode} {firmware.Message}");

// Tags are printed only when the call succeeds and Data is not null; EPC bytes are shown as
// uppercase hex.
var inventory = reader.GetInventory(true, true);
if (inventory.Success && inventory.Data != null)
{
    Console.WriteLine($"Inventory: {inventory.Data.Tags.Count} tag(s)");
    foreach (var tag in inventory.Data.Tags)
        Console.WriteLine($"  EPC {Convert.ToHexString(tag.Epc)}  antenna {tag.AntennaNumber}  RSSI {tag.Rssi}");
}
else
    Console.WriteLine($"Inventory: error {inventory.MessageCode} {inventory.Message}");

reader.Disconnect();
return product.Success && firmware.Success && inventory.Success ? 0 : 1;
