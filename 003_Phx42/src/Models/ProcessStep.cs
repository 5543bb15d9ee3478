/*
 * A bindable step of a multi-step process whose Result text is worked out from IsComplete,
 * IsInformational and Passed. Setting Passed is the normal way to finish a step: it marks the step
 * complete and raises notices for both Passed and Result, so a bound status label refreshes.
 * Comment and Information also notify through SetProperty, while Name, EnglishName, IsComplete and
 * IsInformational are plain properties that raise no notice when changed.
 */
namespace Phx42.Models
{
    public class ProcessStep : Prism.Mvvm.BindableBase
    {
        private bool passed;
        private string comment;
        private string information;

        public int? ErrorID { get; set; }

        public string Name { get; set; }

        public string EnglishName { get; set; }

        public bool IsComplete { get; set; }

        public bool IsInformational { get; set; }

        /// <summary>
        /// Until IsComplete is set the step reads Running, whatever Passed holds. A failed step
        /// reads Failed in either mode, and success reads Complete for an informational step but
        /// Passed otherwise; for example new ProcessStep("x", true) with Passed = true gives
        /// Complete.
        /// </summary>
        public string Result
        {
            get
            {
                if (!IsComplete)
                {
                    return Resources.AppResources.Running;
                }

                if (IsInformational)
                {
                    if (!Passed)
                    {
                        return Resources.AppResources.Failed;
                    }

                    return Resources.AppResources.Complete;
                }
                else
                {
                    if (!Passed)
                    {
                        return Resources.AppResources.Failed;
                    }

                    return Resources.AppResources.Passed;
                }
            }
        }

        public bool Passed
        {
            get => passed;
            set
            {
                // SetProperty raises the Passed notice only when the value changes, but the next
                // two lines run even when it doesn't.
                SetProperty(ref passed, value);  // Pass by reference
                // IsComplete is set after the Passed notice, so a Passed handler that reads Result
                // at that moment can still see Running.
                IsComplete = true;
                // Result has no setter, so this notice is the only way a binding learns that it
                // changed; it is raised last so that listeners read the final state.
                this.RaisePropertyChanged("Result");
            }
        }

        /// <summary>
        /// Comments for this instance
        /// </summary>
        public string Comment
        {
            get => comment;
            set => SetProperty(ref comment, value);  // Pass by reference
        }

        /// <summary>
        /// Additional information
        /// </summary>
        public string Information
        {
            get => information;
            set => SetProperty(ref information, value);  // Pass by reference
        }

        public ProcessStep()
        {
        }

        /// <summary>
        /// EnglishName stays null here, so ToString begins with empty text for such steps.
        /// </summary>
        public ProcessStep(string name, bool isInformational = false)
        {
            Name = name;
            IsInformational = isInformational;
        }
        /// <summary>
        /// Name takes the first tuple item, which the collection indexer matches on, and
        /// EnglishName takes the second, which ToString prints.
        /// </summary>
        public ProcessStep((string name, string englishName) name, bool isInformational = false)
        {
            Name = name.name;
            EnglishName = name.englishName;
            IsInformational = isInformational;
        }

        public override string ToString()
        {
            return $"{EnglishName} - {Result} - {Resources.AppResources.Comment}:'{Comment}' - {Resources.AppResources.Information}:'{Information}'";
        }

    }
}
