/*
 * Request and result shapes for ISender.ExecuteCommand; SenderCanJ1939 reports failures with
 * negative MessageCode values and leaves 0 on success.
 */
namespace ZentaVan.Library.Senders
{
    public class ExecuteCommandData : ISenderCommandData
    {
        public byte[] Data { get; set; }
    }
    public class ExecuteCommandResult
    {
        public bool Success { get; set; }
        public int MessageCode { get; set; }
        public string Message { get; set; }
        public byte[]? Data { get; set; }
    }
}
