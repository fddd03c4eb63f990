// The host's part, as Crestron Home does it: creates the driver with logging on, initializes and connects
// it, and turns typed commands into what a Crestron Home user does with the power banks.
using System;
using System.Linq;
using Crestron.DeviceDrivers.API.Capabilities.Events;
using Crestron.DeviceDrivers.API.Capabilities.PowerManagement;
using Crestron.SimplSharp;

namespace Telmero.TPLink.PowerController.Example
{
    public static class Program
    {
        private const string Usage = "Commands: list, on N, off N, poll SECONDS, licence KEY, errors, quit";

        /// <summary>Arguments: the device's host and port.</summary>
        public static void Main(string[] args)
        {
            var driver = new TPLinkEpcDriver { EnableLogging = true };
            // Removing the handler before adding it keeps one OnIsOnChanged per bank. Removing a
            // handler that is not attached does nothing, so this works the first time too, and it
            // stays one if IsReadyChanged fires again for the same bank objects.
            driver.IsReadyChanged += (sender, e) =>
            {
                Console.WriteLine("IsReadyChanged: {0}", e.Value);
                foreach (var bank in driver.GetPowerBanks())
                {
                    bank.IsOnChanged -= OnIsOnChanged;
                    bank.IsOnChanged += OnIsOnChanged;
                }
            };
            driver.ErrorCodesChanged += (sender, e) => Console.WriteLine("ErrorCodesChanged: {0} error(s)", e.Value.Count);
            driver.Initialize(IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1"), args.Length > 1 ? int.Parse(args[1]) : 9999);
            driver.Connect();
            Console.WriteLine(Usage);

            string line;
            // The loop ends at end of input, when ReadLine gives null, or on "quit" with any
            // surrounding spaces.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // The line splits into at most two parts: the command and the rest. "licence ab
                // cd" gives ["licence", "ab cd"], so a key keeps its spaces. An empty line gives
                // no words, so FirstOrDefault is null and the default case answers.
                var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (words.FirstOrDefault())
                    {
                        case "list":
                            foreach (var bank in driver.GetPowerBanks())
                                Console.WriteLine("{0}  {1}  {2}", bank.Number, bank.Name, bank.IsOn ? "on" : "off");
                            break;
                        case "on":
                        case "off":
                            // "on" with no number throws IndexOutOfRangeException, "on x" throws
                            // FormatException, and "on -1" throws OverflowException. The catch
                            // below turns all three into the usage line.
                            var number = uint.Parse(words[1]);
                            // Banks are matched by their Number, not by their place in the list. A
                            // number no bank has only prints a message.
                            var found = driver.GetPowerBanks().FirstOrDefault(b => b.Number == number);
                            if (found == null)
                                Console.WriteLine("No power bank {0}", number);
                            else if (words[0] == "on")
                                found.On();
                            else
                                found.Off();
                            break;
                        case "poll":
                            // The value must fit a ushort (0 to 65535). "poll 70000" overflows and
                            // is reported as unreadable.
                            driver.SetUserAttribute("pollInterval", ushort.Parse(words[1]));
                            break;
                        case "licence":
                            driver.SetUserAttribute("licence", words[1]);
                            break;
                        case "errors":
                            foreach (var error in driver.ErrorCodes)
                                Console.WriteLine("{0} ({1}): {2}", error.Code, error.Severity, error.Message);
                            Console.WriteLine("{0} error(s)", driver.ErrorCodes.Count);
                            break;
                        default:
                            Console.WriteLine("Can't read '{0}'. {1}", line, Usage);
                            break;
                    }
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("Can't read '{0}'. {1}", line, Usage);
                }
            }
            // Disconnect comes before Dispose, so the connection is stopped while the driver is
            // still whole.
            driver.Disconnect();
            driver.Dispose();
        }

        /// <summary>
        /// The cast relies on each bank raising IsOnChanged with itself as sender, as
        /// TPLinkPowerBank does.
        /// </summary>
        private static void OnIsOnChanged(object sender, ValueEventArgs<bool> e)
        {
            Console.WriteLine("Power bank {0} IsOnChanged: {1}", ((IPowerBank)sender).Number, e.Value ? "on" : "off");
        }
    }
}
