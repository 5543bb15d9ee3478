/*
 * Lets the user pick a file asynchronously and returns the result as a string.
 */
using System.Threading.Tasks;

namespace Phx42.Services
{
    public interface IFilePicker
    {
        Task<string> PickFile();
    }
}
