/*
 * Wraps one survey component and its optional inspection record as read-only strings for display.
 * Component fields are passed through, while inspection readings are formatted to text and become
 * null when no inspection is supplied.
 */
using Phx42.Models;

namespace Phx42.ViewModels.SurveyComponents
{
    public class ComponentViewModel
    {
        private readonly Component component;
        private readonly Inspection inspection;

        public Component Component
        {
            get { return component; }
        }
        public int Id
        {
            get
            {
                // A component without an Id shows as 0 rather than null, so 0 cannot be told apart
                // from a missing Id.
                if (component.Id.HasValue)
                    return component.Id.Value;
                return 0;
            }
        }
        public string TagId
        {
            get { return component.TagId; }
        }

        public string Type
        {
            get { return component.Type; }
        }

        public string Ppm
        {
            // The null-conditional means every inspection-based property yields null when the view
            // model was built without an inspection.
            get { return inspection?.Ppm.ToString(); }
        }

        public string AveragePPM
        {
            get { return inspection?.AveragePPM.ToString(); }
        }
        public string Background { get { return inspection?.Background.ToString(); } }

        public string Net { get { return inspection?.Net.ToString(); } }

        public string Comment { get { return component.Comment; } }

        public string Analyzer { get { return inspection?.Analyzer; } }

        public string TechId { get { return inspection?.TechId; } }

        public string SubType { get { return component.SubType; } }

        public string Location { get { return component.Location; } }

        public string EmissionPoint { get { return inspection?.LeakingPart; } }
        /// <summary>
        /// "d" is the current culture's short date pattern, so the text follows the device locale.
        /// </summary>
        public string Date { get { return inspection?.DateTime.Date.ToString("d"); } }

        /// <summary>
        /// 12-hour clock with an AM/PM marker, for example 14:05:09 renders as "02:05:09 PM".
        /// </summary>
        public string Time { get { return inspection?.DateTime.ToString("hh:mm:ss tt"); } }

        public string ResponsibleParty { get { return component.ResponsibleParty; } }

        public string Area { get { return component.Area; } }

        public string InternalTemp { get { return inspection?.InternalTemp.ToString(); } }

        /// <summary>
        /// Inspection may be null, but component is read without null checks, so a null component
        /// makes every component-backed property throw.
        /// </summary>
        public ComponentViewModel(Component component, Inspection inspection)
        {
            this.component = component;
            this.inspection = inspection;
        }
    }
}
