/*
 * Carries one request into SenderCanJ1939.DoWork and its outcome back out; ExecuteCommand copies
 * the result into an ExecuteCommandResult.
 */
using Peak.Can.Basic.BackwardCompatibility;

namespace ZentaVan.Library.Senders
{
#pragma warning disable CA1416 // Questa chiamata è valida solo su 'windows'.
    internal class CanTaskData
    {
        public uint Id29 { get; set; }
        public byte[] Data { get; set; }
        internal List<TPCANMsg> FakeEcuData { get; set; }
        internal ushort DataLength
        {
            // Null Data counts as 0; DoWork sends 8 bytes or fewer as one frame.
            get { return (ushort)(Data != null ? Data.Length : 0); }
        }
    }
    internal class CanTaskResult
    {
        public bool Success { get; set; }
        public int MessageCode { get; set; }
        public string Message { get; set; }
        public byte[]? Data { get; set; }
    }
}
