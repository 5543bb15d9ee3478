/*
 * A view model for editing one survey component. OnNavigatedTo copies the passed component into
 * bindable fields, and the fields stay locked until a tag is confirmed, unless the component
 * already has a tag. PickerCommand fills a field, addressed by name, from its picklist through an
 * editable action sheet. Done and LogReading both save first: SaveComponent copies the fields back
 * and inserts or updates the component, and SaveNewPicklistItems then records any new values.
 * After that they either go back with the component or open the reading page for the survey type.
 * In ten-second surveys, log reading is held off until the PPM average service reports ready.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ImTools;
using Cyvotro.Common.Devices.Services;
using Cyvotro.Common.Extensions.Reflection;
using Phx42.Commands;
using Phx42.Models;
using Phx42.PageDialogs;
using Phx42.Repositories;
using Phx42.Resources;
using Phx42.Services;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

namespace Phx42.ViewModels.SurveyComponents
{
    public class EditComponentPageViewModel : BaseViewModel
    {
        private readonly IPickerDialogService pickerDialogService;
        private readonly IPicklistRepository picklistRepository;
        private readonly IComponentRepository componentRepository;
        private readonly INavigationService navigationService;
        private readonly PpmAverageService ppmAverageService;
        private readonly IPageDialogService dialogService;
        /// <summary>
        /// Set only in OnNavigatedTo. SaveComponent and SaveNewPicklistItems read and write through
        /// it, so both depend on navigation having supplied a component.
        /// </summary>
        private Component component;

        /// <summary>
        /// Starts false. TagOkCommand unlocks it, or OnNavigatedTo does when the component already
        /// has a tag.
        /// </summary>
        private bool allFieldsEnabled;
        private bool tagOkVisible;
        private bool tagOkEnabled;
        private string tagId;
        private string type;
        private string subType;
        private string size;
        private string location;
        private string comment;
        private string responsibleParty;

        /// <summary>
        /// device and techId are not edited here. They are only passed on to the reading page.
        /// </summary>
        private IPhxDeviceService device;
        private string techId;
        private string area;

        /// <summary>
        /// Only the initializer sets this. The getter of LogReadingEnabled also combines it with
        /// IsAverageReady.
        /// </summary>
        private bool logReadingEnabled = true;
        private bool isSurvey10Sec;

        public bool IsSurvey10Sec
        {
            get => isSurvey10Sec;
            protected set => SetProperty(ref isSurvey10Sec, value);
        }

        public bool AllFieldsEnabled
        {
            get => allFieldsEnabled;
            protected set => SetProperty(ref allFieldsEnabled, value);
        }

        public bool TagOkVisible
        {
            get => tagOkVisible;
            protected set => SetProperty(ref tagOkVisible, value);
        }

        public bool TagOkEnabled
        {
            get => tagOkEnabled;
            set => SetProperty(ref tagOkEnabled, value);
        }

        public string TagId
        {
            get => tagId;
            set
            {
                SetProperty(ref tagId, value);
                // OK follows the tag text, so clearing the tag box disables it again.
                TagOkEnabled = !string.IsNullOrEmpty(tagId);
            }
        }

        /// <summary>
        /// Outside ten-second surveys this is always true. In a ten-second survey it follows the
        /// average service, so log reading stays off until that reports ready.
        /// </summary>
        public bool IsAverageReady => StaticData.SurveyCompType != SurveyCompType.TenSec || ppmAverageService.IsAverageReady;

        /// <summary>
        /// Shown only in ten-second surveys while log reading is unavailable.
        /// LogReadingOverlayCommand shows the remaining wait.
        /// </summary>
        public bool LogOverlayVisible => !LogReadingEnabled && IsSurvey10Sec;

        public bool LogReadingEnabled
        {
            // This is the effective value: the stored flag AND IsAverageReady, read live on each
            // get.
            get => logReadingEnabled && IsAverageReady;
            protected set
            {
                SetProperty(ref logReadingEnabled, value);
                // LogOverlayVisible is derived from this property, so it gets its own change
                // notification.
                RaisePropertyChanged(nameof(LogOverlayVisible));
            }
        }

        public string Type
        {
            get => type;
            set => SetProperty(ref type, value);
        }

        public string SubType
        {
            get => subType;
            set => SetProperty(ref subType, value);
        }

        public string Size
        {
            get => size;
            set => SetProperty(ref size, value);
        }

        public string Area
        {
            get => area;
            set => SetProperty(ref area, value);
        }

        public string Location
        {
            get => location;
            set => SetProperty(ref location, value);
        }

        public string Comment
        {
            get => comment;
            set => SetProperty(ref comment, value);
        }

        public string ResponsibleParty
        {
            get => responsibleParty;
            set => SetProperty(ref responsibleParty, value);
        }

        public AsyncCommand<string> PickerCommand { get; protected set; }
        public AsyncCommand DoneCommand { get; protected set; }
        public DelegateCommand TagOkCommand { get; protected set; }
        public AsyncCommand LogReadingCommand { get; protected set; }
        public DelegateCommand LogReadingOverlayCommand { get; protected set; }

        public EditComponentPageViewModel(IPickerDialogService pickerDialogService,
            IPicklistRepository picklistRepository,
            IComponentRepository componentRepository,
            INavigationService navigationService,
            PpmAverageService ppmAverageService,
            IPageDialogService dialogService)
        {
            this.pickerDialogService = pickerDialogService;
            this.picklistRepository = picklistRepository;
            this.componentRepository = componentRepository;
            this.navigationService = navigationService;
            this.ppmAverageService = ppmAverageService;
            this.dialogService = dialogService;
            // The survey type is read once, when the view model is constructed.
            IsSurvey10Sec = StaticData.SurveyCompType == SurveyCompType.TenSec;
            AllFieldsEnabled = false;
            // New pages start locked, with the Tag OK button showing. OnNavigatedTo may override
            // both.
            TagOkVisible = true;

            TagOkCommand = new DelegateCommand(ExecuteTagOkCommand);
            PickerCommand = new AsyncCommand<string>(ExecutePickerCommand);
            DoneCommand = new AsyncCommand(ExecuteDoneCommand);
            LogReadingCommand = new AsyncCommand(ExecuteLogReadingCommand);
            LogReadingOverlayCommand = new DelegateCommand(ExecuteLogReadingOverlayCommand);
        }

        private void ExecuteLogReadingOverlayCommand()
        {
            ShowAverageDialog();
        }

        public void ShowAverageDialog()
        {
            // MinutesRemaining is inserted into the localized format string, telling the user how
            // long until the average is ready.
            dialogService.DisplayAlertAsync(AppResources.PleaseWait,
                string.Format(AppResources.PleaseWaitMoreMinutes, ppmAverageService.MinutesRemaining),
                AppResources.OK);
        }

        private async Task ExecuteLogReadingCommand()
        {
            // SaveComponent has already shown any error. Returning here keeps the user on the page
            // instead of moving on with unsaved data.
            if (!await SaveComponent()) return;
            await SaveNewPicklistItems();
            var parameters = new NavigationParameters();
            parameters.Add("component", component);
            parameters.Add("device", device);
            parameters.Add("techId", techId);
            // The "prev" marker makes the reading page's back-to-component action go back two
            // pages, past this edit page.
            parameters.Add("prev", "compEdit");

            // Normal surveys open LogReading. Fifteen- and ten-second surveys share LogReading2,
            // which reads the survey type itself to choose its interval. Any other value navigates
            // nowhere, even though the save already happened.
            switch (StaticData.SurveyCompType)
            {
                case SurveyCompType.Normal:
                    await navigationService.NavigateAsync(KnownUris.LogReading, parameters);
                    break;
                case SurveyCompType.FifteenSec:
                    await navigationService.NavigateAsync(KnownUris.LogReading2, parameters);
                    break;
                case SurveyCompType.TenSec:
                    await navigationService.NavigateAsync(KnownUris.LogReading2, parameters);
                    break;
                default:
                    break;
            }
        }

        private void ExecuteTagOkCommand()
        {
            TagOkVisible = false;
            // Confirming the tag unlocks every field and hides the OK button for the rest of the
            // page's life.
            AllFieldsEnabled = true;
        }

        private async Task ExecuteDoneCommand()
        {
            if (!await SaveComponent()) return;
            await SaveNewPicklistItems();
            var parameters = new NavigationParameters();
            // The saved component is handed back to the previous page.
            parameters.Add("component", component);

            await navigationService.GoBackAsync(parameters);
        }

        private async Task SaveNewPicklistItems()
        {
            // Runs on the thread pool. Any exception is caught and ignored, so a picklist failure
            // never stops the caller from navigating.
            await Task.Run(() =>
            {
                try
                {
                    // Each name is used both as a Component property, read by reflection, and as a
                    // picklist key. Location, Comment and ResponsibleParty are not added to
                    // picklists.
                    var properties = new[]
                    {
                        "Type",
                        "SubType",
                        "Size",
                        "Area"
                    };

                    foreach (var property in properties)
                    {
                        var values = picklistRepository.GetValues(property);
                        var value = component.GetProperty(property)?.ToString();
                        // Null values are skipped and existing entries are not added twice. For
                        // example, Type "Valve" already in the list saves nothing, while a new
                        // "Valve-X" is saved.
                        if ((value != null) && !values.Contains(value))
                        {
                            picklistRepository.SaveValue(property, value);
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        private async Task<bool> SaveComponent()
        {
            // Copies every edited field onto the component and inserts or updates it. A failure is
            // shown, and the caller stays on the page.
            Exception error = null;
            // The exception is captured rather than thrown, so the alert can be shown after the
            // await returns.
            await Task.Run(() =>
            {
                try
                {
                    // Fields are copied before the insert, so the component object holds the
                    // edited values even if the insert fails.
                    component.TagId = TagId;
                    component.Type = Type;
                    component.SubType = SubType;
                    component.Size = Size;
                    component.Area = Area;
                    component.Location = Location;
                    component.Comment = Comment;
                    component.ResponsibleParty = ResponsibleParty;
                    componentRepository.InsertOrUpdate(component);
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            // The repository's exception message is shown as is.
            if (error != null) await dialogService.DisplayAlertAsync(AppResources.Error, error.Message, AppResources.OK);
            return error == null;
        }

        private async Task ExecutePickerCommand(string property)
        {
            try
            {
                // A null entry is dropped from the choices before they are shown.
                var values = picklistRepository.GetValues(property).Remove((string)null);
                // The title is the translated property name, and the field's current value, read
                // by name, is preset in the sheet.
                var result = await pickerDialogService.DisplayEditableActionSheetTask(
                    Translator.Translate(property), this.GetProperty(property)?.ToString(),
                    AppResources.Cancel, AppResources.OK, values);
                // Cancel is detected by comparing against the localized Cancel text, so typing
                // that exact text also counts as cancel.
                if (result == AppResources.Cancel)
                {
                    return;
                }

                // Sets the property by name through its setter. The command parameter must
                // therefore match a property name on this class. Errors are swallowed.
                this.SetProperty(property, result);
            }
            catch (Exception)
            {
            }
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // Navigating back here without a component leaves the current fields as they are.
            if (!parameters.ContainsKey("component"))
            {
                return;
            }

            component = parameters["component"] as Component;
            device = parameters["device"] as IPhxDeviceService;
            techId = parameters["techId"]?.ToString();
            // Going through the TagId setter also updates TagOkEnabled.
            TagId = component.TagId;
            Type = component.Type;
            SubType = component.SubType;
            Size = component.Size;
            Area = component.Area;
            Location = component.Location;
            Comment = component.Comment;
            ResponsibleParty = component.ResponsibleParty;
            // A component that already has a tag opens unlocked, with no OK button. An untagged
            // one opens locked until the tag is confirmed.
            AllFieldsEnabled = !string.IsNullOrEmpty(component.TagId);
            TagOkVisible = !AllFieldsEnabled;
        }
    }
}
