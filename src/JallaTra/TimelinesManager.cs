using UIWidgets;
using UnityEngine;
using UnityEngine.UI;
using System.Xml.Serialization;

namespace JallaTra
{
    /// <summary>
    /// Holds the project's timeline list and raises TimelinesLoaded each time the list is replaced.
    /// </summary>
    public class TimelinesManager : Singleton<TimelinesManager>
    {
        public delegate void TimelinesEvent ();
        private ObservableList<TimelineItemDescription> timelines = new ObservableList<TimelineItemDescription>();
        public event TimelinesEvent TimelinesLoaded;
        public TimelinesManager()
        {
        }

        // A new or loaded project starts without the old project's timelines.
        void Start()
        {
            Singleton<StudioDataManager>.Instance.ClearingProject.AddListener(() => Timelines = new ObservableList<TimelineItemDescription>());
        }
        
        public ObservableList<TimelineItemDescription> Timelines
        {
            get
            {
                return timelines;
            }
            set
            {
                // Every old timeline is disposed before the swap, which releases its static
                // handlers and recorder, unless the same list is assigned back. The new list's
                // items are taken as given, and listeners run after the swap.
                while (timelines != value && timelines.Count > 0) {
                    timelines[timelines.Count - 1].Dispose();
                    timelines.RemoveAt(timelines.Count -1);

                }
                if (timelines != value) timelines.Clear();
                timelines = value;

                if(TimelinesLoaded != null) {
                    TimelinesLoaded();
                }
                
                
            }
        }
    }
}
