/*
 * Result wrappers: a success flag, a numeric code and a message, with a generic subclass that adds
 * typed data.
 */
namespace ZentaVan.Library.DeviceProtocols
{
    public class ManagerResult<T> : ManagerResultBase 
    {
        public T Data { get; set; }
    }

    public class ManagerResultBase
    {
        /// <summary>
        /// Starts as failure until set.
        /// </summary>
        public bool Success { get; set; } = false;
        public int MessageCode { get; set; } = 0;
        public string Message { get; set; }
    }

}
