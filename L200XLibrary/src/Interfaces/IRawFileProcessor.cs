/*
 * Processes a raw file asynchronously, with all of its settings passed in one FileProcConfig.
 */
namespace L200XLibrary.Interfaces
{
    using System.Threading.Tasks;
    using L200XLibrary.Models;

    public interface IRawFileProcessor
    {
        Task ProcessFile(FileProcConfig options);
    }
}
