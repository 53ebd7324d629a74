/*
 * Turns a config object into the matching ISender. The switch reads SenderType and then casts the
 * config to its concrete class.
 */
using Microsoft.Extensions.Logging;
using ZentaVan.Library.Senders.RS232;
using ZentaVan.Library.Senders.TCP;

namespace ZentaVan.Library.Senders
{
    public static class SenderFactory
    {
        /// <summary>
        /// The casts use as, so a config whose SenderType does not match its class becomes null and
        /// throws a NullReferenceException. CAN senders get priority 7 and
        /// SpontaneousListenerEnabled set to true, so ReceiveLoop reads the bus. Unknown types
        /// throw NotSupportedException.
        /// </summary>
        public static ISender CreateSender(ISenderConfig config, ILogger logger = null) =>
           config.SenderType switch
           {
               SenderType.Tcp => new SenderTcp((config as SenderConfigTcp).DeviceId, (config as SenderConfigTcp).IpAddress, (config as SenderConfigTcp).Port, logger),
               SenderType.Rs232 => new SenderRs232(
                   (config as SenderConfigRs232).ComPort,
                   (config as SenderConfigRs232).BaudRate,
                   (config as SenderConfigRs232).DataBits,
                   (config as SenderConfigRs232).StopBits,
                   (config as SenderConfigRs232).Parity),
               SenderType.CanJ1939 => new SenderCanJ1939((config as SenderConfigCanJ1939).MasterAddress, (config as SenderConfigCanJ1939).DeviceAddress, (config as SenderConfigCanJ1939).BaudRate, (config as SenderConfigCanJ1939).Channel, 7) { SpontaneousListenerEnabled = true },
               _ => throw new NotSupportedException($"Sender type {config.SenderType} not supported.")
           };
    }
}
