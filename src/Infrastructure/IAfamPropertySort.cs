/*
 * Orders two property instances for sorting, returning an int comparison result.
 */
namespace BelneLia.TorroRex.Infrastructure
{
    public interface IAfamPropertySort
    {
        int CompareInstance(IAfamPropertyInstance first, IAfamPropertyInstance second);
    }
}
