/*
 * Contract for asking whether the barcode service is available.
 */
namespace CorePCL
{
    public interface IBarcodeService
    {
        bool IsAvailable();
    }
}
