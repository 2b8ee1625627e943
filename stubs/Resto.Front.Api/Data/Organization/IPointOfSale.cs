// Stand-in for the iikoFront plug-in API (Resto.Front.Api): only what the Brisaro plug-in calls.

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}
