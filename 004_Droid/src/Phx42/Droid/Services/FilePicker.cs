using System.Threading.Tasks;
using Android.Content;
using Phx42.Services;

namespace Phx42.Droid.Services
{
    /// <summary>
    /// Opens the system document picker (request 1000, answered in MainActivity.OnActivityResult)
    /// and gives the picked file's path, or null when the pick is cancelled.
    /// </summary>
    public class FilePicker : IFilePicker
    {
        public async Task<string> PickFile()
        {
            var intent = new Intent(Intent.ActionOpenDocument);
            intent.AddCategory(Intent.CategoryOpenable);
            intent.SetType("*/*");
            MainActivity.PickFileTaskCompletionSource = new TaskCompletionSource<global::Android.Net.Uri>();
            MainActivity.Instance.StartActivityForResult(intent, 1000);
            var uri = await MainActivity.PickFileTaskCompletionSource.Task;
            return uri?.Path;
        }
    }
}
