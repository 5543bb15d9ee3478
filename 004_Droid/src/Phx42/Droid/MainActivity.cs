/*
 * Hosts the Xamarin.Forms app on Android and loads it only after a chain of runtime permission
 * requests. OnCreate initializes Forms and its plugins, starts a background update check and asks
 * for storage permission. The answer to that request triggers the Bluetooth and location request,
 * and the answer to that one loads App with an AndroidInitializer. When nothing needs to be asked,
 * RequestOtherPermissions loads App directly. Request codes tie each request to its handler in
 * OnRequestPermissionsResult or OnActivityResult, which also completes file-pick tasks and takes
 * folder access. The toolbar home button and the hardware back button both run a page's custom
 * back action when one is set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using AndroidX.Core.Content;
using AndroidX.Core.View;
using Java.Lang;
using Phx42.Droid.Services;
using Phx42.Services;
using Phx42.Views.Controls;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.DataGrid;
using Xamarin.Forms.Platform.Android;

namespace Phx42.Droid
{
    /// <summary>
    /// ConfigurationChanges keeps the activity alive across rotation and screen-size changes, so
    /// OnCreate and the permission chain do not run again then.
    /// </summary>
    [Activity(Label = "PhxApp", Icon = "@drawable/icon", Theme = "@style/MyTheme", MainLauncher = false,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// If home is pressed and the top page of the navigation stack is a CustomBackContentPage
        /// with an action set, the action runs and false is returned in place of the default
        /// handling.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                //get last page
                var lastPage = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack
                    .LastOrDefault();
                if (lastPage is CustomBackContentPage page)
                {
                    if (page.CustomBackButtonAction != null)
                    {
                        page.CustomBackButtonAction();
                        return false;
                    }
                }

                //Now call back button.
                return base.OnOptionsItemSelected(item);
            }

            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed()
        {
            // Same routing as the toolbar home button; an empty stack gives null, which falls
            // through to the default back behavior.
            var lastPage = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault();
            if (lastPage is CustomBackContentPage { CustomBackButtonAction: not null } page)
            {
                page.CustomBackButtonAction();
                return;
            }

            //Else default Back Button Action
            base.OnBackPressed();
        }

        /// <summary>
        /// Set in OnCreate so that code outside the activity can reach the current instance.
        /// </summary>
        public static MainActivity Instance { get; protected set; }

        /// <summary>
        /// Runs off the UI thread. When an update is found, the dialog is posted to the
        /// application's synchronization context, because dialogs must be built on the main thread.
        /// Exceptions from both the check and the dialog are swallowed, so the check never ends the
        /// app.
        /// </summary>
        protected async Task DoUpdateCheckAndPrompt()
        {
            try
            {
                // check for updates
                var updateService = new UpdateService();
                if (await updateService.CheckForUpdate())
                {
                    Android.App.Application.SynchronizationContext.Post(_ =>
                    {
                        try
                        {
                            // Crash related to the prompting of the update
                            // completely ignore as preference is to not get update then to crash
                            var builder = new AlertDialog.Builder(this);
                            builder.SetTitle("New Update");
                            builder.SetMessage("There is a new version of the phxApp. Would you like to update now?");
                            // The dialog cannot be cancelled, so the user must choose Yes or No;
                            // No only closes it.
                            builder.SetCancelable(false);
                            builder.SetPositiveButton("Yes", (sender, e) => { updateService.OpenDownloadPage(); });
                            builder.SetNegativeButton("No", (v, e) => { });
                            builder.Show();
                        }
                        catch (System.Exception e)
                        {
                        }
                    }, null);
                }
            }
            catch (System.Exception e)
            {
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            // These layout resources must be set before base.OnCreate, which inflates the tab bar
            // and toolbar from them.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            Instance = this;

            try
            {
                base.OnCreate(bundle);

                Forms.Init(this, bundle);
                Xamarin.Forms.DataGrid.DataGridComponent.Init(); //need to start up datagrid
                Rg.Plugins.Popup.Popup.Init(this, bundle);
                Xamarin.Essentials.Platform.Init(this, bundle);


                // Run update check in the background
                var _ = Task.Run(async () => 
                {
                    await DoUpdateCheckAndPrompt();
                });


                // set display to stay on
                try
                {
                    // Keeps the screen on while this window is shown.
                    Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);

                    // check permissions
                    List<string> permissionsNeeded = new List<string>();
                    List<string> permissions = new List<string>();
                    permissions.Add(
                        Android.Manifest.Permission
                            .WriteExternalStorage); // This one is part of the need to reset crash errors with the app on Android 11

                    // Only permissions not yet granted are requested; if storage is already
                    // granted, the chain goes straight to Bluetooth and location.
                    foreach (var permission in permissions)
                    {
                        if (this.CheckSelfPermission(permission) != Android.Content.PM.Permission.Granted)
                        {
                            permissionsNeeded.Add(permission);
                        }
                    }

                    if (permissionsNeeded.Count > 0)
                    {
                        RequestStoragePermission(permissionsNeeded);
                    }
                    else
                    {
                        RequestOtherPermissions();
                    }

                    // On API 35 and later the window draws behind the system bars, so
                    // EdgeToEdgeListener pads the content view by the bar insets.
                    if ((int)Build.VERSION.SdkInt >= 35)
                    {
                        AndroidX.Core.View.WindowCompat.SetDecorFitsSystemWindows(Window, false);
                        ViewCompat.SetOnApplyWindowInsetsListener(FindViewById(Android.Resource.Id.Content),
                            new EdgeToEdgeListener());
                    }
                }
                catch (System.Exception ex)
                {
                    // If any step in this block throws, App is loaded at once without waiting for
                    // permission answers.
                    LoadApplication(new App(new AndroidInitializer()));
                }
            }
            catch (System.Exception e)
            {
            }
        }

        private void RequestOtherPermissions()
        {
            var permissionsNeeded = new List<string>();
            var permissions = new List<string>
            {
                Android.Manifest.Permission.BluetoothScan,
                Android.Manifest.Permission.BluetoothConnect,
                Android.Manifest.Permission.AccessFineLocation,
                Android.Manifest.Permission.AccessCoarseLocation
            };

            // BluetoothScan and BluetoothConnect are runtime permissions only from API 31 onward,
            // so they are dropped on API 30 and below; on API 30, for example, only the two
            // location permissions are checked.
            if ((int)Build.VERSION.SdkInt <= 30)
            {
                permissions.Remove(Android.Manifest.Permission.BluetoothScan);
                permissions.Remove(Android.Manifest.Permission.BluetoothConnect);
            }

            foreach (var permission in permissions)
            {
                if (this.CheckSelfPermission(permission) != Android.Content.PM.Permission.Granted)
                {
                    permissionsNeeded.Add(permission);
                }
            }

            if (permissionsNeeded.Count > 0)
            {
                // App then loads from OnRequestPermissionsResult once the user answers request
                // 1137.
                RequestPermissions(permissionsNeeded.ToArray(), 1137);
            }
            else
            {
                LoadApplication(new App(new AndroidInitializer()));
            }
        }

        /// <summary>
        /// Completed in OnActivityResult for request code 1000, with the picked Uri or with null
        /// when the pick is cancelled or returns no data.
        /// </summary>
        public static TaskCompletionSource<global::Android.Net.Uri> PickFileTaskCompletionSource { get; internal set; }

        /// <summary>
        /// The answer, whether granted or not, arrives in OnRequestPermissionsResult under 1131 and
        /// moves on to RequestOtherPermissions.
        /// </summary>
        private void RequestStoragePermission(List<string> permissions)
        {
            // get storage permissions
            RequestPermissions(permissions.ToArray(), 1131);

        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // manageallfiles
            if (requestCode == 2296 && (int)Build.VERSION.SdkInt >= 29)
            {
                // After request 2296 on API 29 and later, all-files access continues the
                // permission chain; without that access a toast explains the need and App is not
                // loaded here.
                if (global::Android.OS.Environment.IsExternalStorageManager)
                {
                    RequestOtherPermissions();
                }
                else
                {
                    Android.Widget.Toast.MakeText(this,
                        "phx42 app requires permission for management of all files.",
                        Android.Widget.ToastLength.Long).Show();
                }
            }

            // permission not granted to directory redirect user to manualy retrieve files via folder
            if (requestCode == 1150 && data?.Data != null)
            {
                // Persisting read and write access on the chosen tree keeps the grant across
                // restarts; the folder listings below run before App is loaded.
                ContentResolver.TakePersistableUriPermission(data.Data, ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
                var surveyComponentsUri = global::Android.Net.Uri.Parse(
                    "content://com.android.externalstorage.documents/tree/primary%3ADocuments/document/primary%3ADocuments%2FCyvoTro%2FSurveyComponents");
                var directory = global::AndroidX.DocumentFile.Provider.DocumentFile.FromTreeUri(this, data.Data);
                directory.ListFiles();
                var scDir = AndroidX.DocumentFile.Provider.DocumentFile.FromTreeUri(global::Android.App.Application.Context,
                    surveyComponentsUri);
                scDir.ListFiles();
                LoadApplication(new App(new AndroidInitializer()));
            }
            
            // TrySetResult does not throw if the task has already been completed.
            if(requestCode == 1000 && PickFileTaskCompletionSource != null)
            {
                if (resultCode == Android.App.Result.Ok && data != null)
                    PickFileTaskCompletionSource.TrySetResult(data.Data);
                else
                    PickFileTaskCompletionSource.TrySetResult(null);
            }

        }

        /// <summary>
        /// The folder the user picks comes back in OnActivityResult under request code 1150.
        /// </summary>
        public void OpenDirectory(string directoryPath)
        {
            Intent intent = new Intent(Intent.ActionOpenDocumentTree);
            intent.PutExtra(DocumentsContract.ExtraInitialUri, directoryPath);
            StartActivityForResult(intent, 1150);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions,
            [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            if (requestCode == 1131)
            {
                RequestOtherPermissions();
            }

            // App is loaded once the Bluetooth and location request is answered, whichever
            // permissions were granted.
            if (requestCode == 1137)
            {
                if ((int)Build.VERSION.SdkInt >= 29)
                {
                    LoadApplication(new App(new AndroidInitializer()));
                }
                else
                {
                    LoadApplication(new App(new AndroidInitializer()));
                }
            }
        }

        // on destroy
        protected override void OnDestroy()
        {
            // Stops the analyzer background service so it does not keep running after the activity
            // is destroyed.
            Intent intentService = new Intent(Android.App.Application.Context, typeof(AnalyzerAndroidBackgroundService));
            Android.App.Application.Context.StopService(intentService);
            base.OnDestroy();
        }
    }
}
