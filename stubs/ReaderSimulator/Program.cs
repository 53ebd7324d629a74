// STAND-IN for the MelreTix UHF reader device: console entry point (the test project starts
// ReaderSimulator.Simulator in-process instead).
//   dotnet run --project stubs/ReaderSimulator -- --profile stubs/ReaderSimulator/profile.json
//       [--address 1] [--tcp-port 4001] [--http-port 80|0] [--serial /tmp/zv-sim]
//       [--can] [--can-port N] [--can-ecu 0x80] [--tus-threshold 1785]
// Numbers may be decimal or 0x-hex. --can listens on PCANBASIC_STUB_PORT (default 47939).
namespace ReaderSimulator;

static class Program
{
    static int Main(string[] args)
    {
        var opt = new SimulatorOptions();
        string profilePath = "profile.json";
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
                int Num() { var s = Next(); return s.StartsWith("0x") ? Convert.ToInt32(s[2..], 16) : int.Parse(s); }
                switch (args[i])
                {
                    case "--profile": profilePath = Next(); break;
                    case "--address": opt.DeviceAddress = (byte)Num(); break;
                    case "--tcp-port": opt.TcpPort = Num(); break;
                    case "--http-port": opt.HttpPort = Num(); break;
                    case "--serial": opt.SerialPath = Next(); break;
                    case "--can": opt.CanPort = SimulatorOptions.DefaultCanPort; break;
                    case "--can-port": opt.CanPort = Num(); break;
                    case "--can-ecu": opt.CanEcuAddress = (byte)Num(); break;
                    case "--tus-threshold": opt.CanTusThreshold = Num(); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            if (!File.Exists(profilePath) && File.Exists(Path.Combine(AppContext.BaseDirectory, profilePath)))
                profilePath = Path.Combine(AppContext.BaseDirectory, profilePath);

            using var sim = new Simulator(opt, ReaderProfile.Load(profilePath)).Start();
            var quit = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => quit.Set();
            quit.Wait();
            Console.WriteLine("[sim] stopping");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("ReaderSimulator: " + ex.Message);
            return 1;
        }
    }
}
