/*
 * Contract for any object that holds the page adapter it belongs to.
 */
using FENDANIA.DataModel;

namespace FENDANIA
{
    public interface IFormAdapter
    {
        FormPageAdapter PageAdapter { get; set; }
    }
}
