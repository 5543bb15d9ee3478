/*
 * An observable list of process steps that can also be indexed by step Name.
 */
using System.Collections.ObjectModel;
using System.Linq;


namespace Phx42.Models
{
    public class ProcessStepCollection : ObservableCollection<ProcessStep>
    {

        public ProcessStep this[string key]
        {
            get
            {
                // The first match wins, and a name with no match throws.
                return this.First(p => p.Name == key);
            }
        }
    }
}
