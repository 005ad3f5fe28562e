/*
 * Keeps instrument connections that are added, fetched and removed by index.
 */
namespace L200XLibrary.Interfaces
{
    public interface IConnectionRepository
    {
        void Add();
        IInstrumentConnection Get(int index = 0);
        void Remove(int index);
    }
}
