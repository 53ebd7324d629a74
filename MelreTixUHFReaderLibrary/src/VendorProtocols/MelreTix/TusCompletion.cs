/*
 * Enumerates the completion states: None, Ok, Error, Timeout and Abort.
 */
namespace ZentaVan.Library.VendorProtocols.MelreTix;

internal enum TusCompletion
{ 
    None, Ok, Error, Timeout, Abort 
}
