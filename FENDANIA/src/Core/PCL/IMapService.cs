/*
 * Contract for showing a map at coordinates or at an address.
 */
namespace Core.PCL
{
    public interface IMapService
    {
        void ShowMap(double latitude, double longitude);
        void ShowMap(string address);
    }

}
