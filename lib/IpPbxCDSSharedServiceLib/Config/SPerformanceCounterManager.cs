using System;
using System.Diagnostics;

namespace IpPbxCDSSharedServiceLib.Config
{
    /// <summary>
    /// The performance counters of the presence manager: one counter category, created by
    /// <see cref="Setup(bool)"/>, with one counter per enum member. Counters whose name contains
    /// "PerSecond" count rates, the others count items.
    /// </summary>
    public static class SPerformanceCounterManager
    {
        public const string CategoryName = "IpPbx Presence Manager";

        public enum CounterName
        {
            SiteCount,
            SubscriberCount,
            SubscribesPerSecond,
            NotifiesPerSecond,
            NotifiesDataPerSecond,
            PresentityContextCount,
            StatusChangesPerSecond,
            AllActionsCountInQueue,
            NotifyPhonebookState,
            IntersiteNotifiesPerSecond,
        }

        /// <summary>Creates the category; an existing one is kept, or replaced when bReplace is set.</summary>
        public static bool Setup(bool bReplace)
        {
            try
            {
                if (PerformanceCounterCategory.Exists(CategoryName))
                {
                    if (!bReplace)
                    {
                        return true;
                    }
                    PerformanceCounterCategory.Delete(CategoryName);
                }
                var counters = new CounterCreationDataCollection();
                foreach (CounterName name in Enum.GetValues(typeof(CounterName)))
                {
                    counters.Add(new CounterCreationData(name.ToString(), name.ToString(),
                        name.ToString().Contains("PerSecond") ? PerformanceCounterType.RateOfCountsPerSecond32 : PerformanceCounterType.NumberOfItems64));
                }
                PerformanceCounterCategory.Create(CategoryName, CategoryName, PerformanceCounterCategoryType.SingleInstance, counters);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Opens a counter of the category (creating the category if needed); null where counters are unavailable.</summary>
        public static PerformanceCounter CreatePerformanceCounter(CounterName name, bool bReadOnly)
        {
            try
            {
                if (!PerformanceCounterCategory.Exists(CategoryName))
                {
                    Setup(false);
                }
                return new PerformanceCounter(CategoryName, name.ToString(), bReadOnly);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
