// Stands in for Android.App of Mono.Android: activities started, created and finished on the
// headless UI thread, the application context, services, alert dialogs shown on the text screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Headless;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();

        public static SynchronizationContext SynchronizationContext => UiThread.Context;
    }

    public class Activity : Context
    {
        /// <summary>Activities created and not yet finished, the top one last.</summary>
        public static IReadOnlyList<Activity> Running => running;

        static readonly List<Activity> running = new List<Activity>();
        readonly View content = new View();

        public Window Window { get; } = new Window();

        /// <summary>
        /// Only OnCreate runs, with a null bundle, while Android follows it with OnStart and
        /// OnResume, which this stub does not have.
        /// </summary>
        internal void Create()
        {
            running.Add(this);
            OnCreate(null);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        internal void SendActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        public virtual void OnBackPressed() => Finish();

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        /// <summary>The user's answer is the PHX42_PERMISSIONS setting; it arrives through OnRequestPermissionsResult.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            var grant = HostSettings.GrantPermissions;
            if (grant) foreach (var permission in permissions) Granted.Add(permission);
            var results = permissions.Select(_ => grant ? Permission.Granted : Permission.Denied).ToArray();
            UiThread.Post(() => OnRequestPermissionsResult(requestCode, permissions, results));
        }

        /// <summary>The text screen's file command answers the request.</summary>
        public void StartActivityForResult(Intent intent, int requestCode) => TextScreen.WaitForResult(this, intent, requestCode);

        public View FindViewById(int id) => id == Resource.Id.Content ? content : null;

        public void Finish()
        {
            // Finish calls OnDestroy at once and skips the pause and stop callbacks, unlike
            // Android, which destroys the activity later through its lifecycle.
            if (running.Remove(this)) OnDestroy();
        }
    }

    public abstract class Service : Context
    {
        internal static readonly Dictionary<Type, Service> Started = new Dictionary<Type, Service>();

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public virtual void OnDestroy()
        {
        }

        public abstract IBinder OnBind(Intent intent);
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2
    }

    public class AlertDialog
    {
        public class Builder
        {
            readonly Dialog dialog = new Dialog { Kind = "dialog", Cancel = () => { } };
            readonly List<(string text, int which, EventHandler<DialogClickEventArgs> handler)> buttons = new List<(string, int, EventHandler<DialogClickEventArgs>)>();

            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                dialog.Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                dialog.Message = message;
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                dialog.Cancel = cancelable ? () => { } : (Action)null;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Add(text, -1, handler);

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Add(text, -2, handler);

            Builder Add(string text, int which, EventHandler<DialogClickEventArgs> handler)
            {
                buttons.Add((text, which, handler));
                return this;
            }

            public AlertDialog Show()
            {
                var result = new AlertDialog();
                dialog.Buttons = buttons.Select(b => b.text).ToList();
                dialog.Choose = text =>
                {
                    var button = buttons.First(b => b.text == text);
                    button.handler?.Invoke(result, new DialogClickEventArgs(button.which));
                };
                TextScreen.Show(dialog);
                return result;
            }
        }
    }
}
