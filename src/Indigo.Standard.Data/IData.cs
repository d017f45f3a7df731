/*
 * Marker interface for data-access classes keyed by TKey; it declares no members.
 */
namespace Indigo.Standard.Data
{
    public interface IData<T, TKey>
    {
    }
}
