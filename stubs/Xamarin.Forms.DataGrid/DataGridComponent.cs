// Stand-in for Xamarin.Forms.DataGrid: the app only calls Init at start, and nothing else of it.
namespace Xamarin.Forms.DataGrid
{
    public static class DataGridComponent
    {
        public static void Init()
        {
        }
    }
}
