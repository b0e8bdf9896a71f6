/*
 * Keeps the working set of a trace analysis: the loaded data files, one channel for each distinct
 * transition found in them, user targets, and library reference items. Channels are linked to
 * targets in both directions and to library items. Adding or removing files, channels, targets or
 * library items keeps those links and the per-file area results current. The constructor
 * subscribes the class to its own PropertyChanged, so setters that raise it recompute the
 * tag-grouped areas and the small-graph display window and intensity range for the selected
 * channel or target. The class also exports results and MRM transition tables as tab-separated
 * text, and runs deisotoping and retention-time anchoring across all channels and targets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Traces.Text;
using Traces.Utility;

namespace Traces
{
    /// <summary>
    /// Raises PropertyChanged for selection, display, data-file and collection changes. Its own
    /// handler, Analyzer2_PropertyChanged, receives those events too and does the recomputation, so
    /// an event name acts as both a notification and a trigger.
    /// </summary>
    public class Analyzer2 : System.ComponentModel.INotifyPropertyChanged
    {
        public string tempStr;
        /// <summary>
        /// Decides whether GroupedAreas and UpdateDisplayRanges work from the selected channel or
        /// the selected target. Only the self-handler writes it: selecting a channel sets Channel,
        /// and selecting a non-null target sets Target. It starts at Channel, the enum's first
        /// member.
        /// </summary>
        private CurrentTargetType currentTargetType;
        /// <summary>
        /// In Channel mode, SelectChannel clears the selected target, and target-side grouping and
        /// display ranges look only at the selected channel's part of the target. In Target mode,
        /// display ranges merge the traces of every related target.
        /// </summary>
        public AnalyzerMode analyzerMode = AnalyzerMode.Channel;
        public enum AnalyzerMode
        {
            Channel,
            Target
        }
        private enum CurrentTargetType
        {
            Channel,
            Target
        }

        /// <summary>
        /// Backing list that AddDataFile and RemoveDataFile change in place. Those methods raise
        /// the DataFiles event themselves, because the setter below only raises it when a different
        /// list instance is assigned.
        /// </summary>
        private List<DataFile> dataFiles;
        public List<DataFile> DataFiles
        {
            get { return dataFiles; }
            private set
            {
                if (dataFiles != value) { dataFiles = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DataFiles))); }
            }
        }
        /// <summary>
        /// AddChannel adds only Channel-typed entries here, after linking them. RemoveDataFile
        /// prunes entries of that type once they hold no non-empty trace list.
        /// </summary>
        public HashSet<IntegrationTarget> Channels { get; private set; }
        public ObservableCollection<IntegrationTarget> Targets { get; private set; }
        /// <summary>
        /// AddLibraryItems replaces this set with a new instance each time rather than adding to
        /// it, so holders of the old reference do not see newly added items.
        /// </summary>
        public HashSet<IntegrationTarget> LibraryItems { get; private set; }
        /// <summary>
        /// Each tag is matched case-insensitively as a substring of data file sample names when
        /// grouping areas. Assigning a new set triggers regrouping. Changing the current set in
        /// place does not.
        /// </summary>
        private HashSet<string> groupingTags = new HashSet<string>();
        public HashSet<string> GroupingTags
        {
            get { return groupingTags; }
            set
            {
                if (groupingTags != value) { groupingTags = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GroupingTags))); }
            }
        }

        /// <summary>
        /// Nullable. The setter treats null like true when choosing the display window type, but
        /// UpdateDisplayRanges uses the zoomed branch only for a real true value.
        /// </summary>
        private bool? isInZoomMode = false;
        /// <summary>
        /// if true -> set all timewindow same as zoomed timewindow
        /// </summary>
        public bool? IsInZoomMode
        {
            get { return isInZoomMode; }
            set
            {
                // The window type is assigned before the IsInZoomMode event is raised. If the type
                // actually changes, its own event already recomputes display ranges once, and the
                // IsInZoomMode event then recomputes them again.
                if (isInZoomMode != value)
                {
                    this.isInZoomMode = value;
                    if (this.isInZoomMode == false)
                    {
                        this.CustomDisplayTimeWindowType = CustomDisplayTimeWindowType.DataContainingRegion;
                    }
                    else
                    {
                        this.CustomDisplayTimeWindowType = CustomDisplayTimeWindowType.IntegrationTimeWindowWithMargin;
                    }
                    // Raised without a null check. This works for any instance built by the
                    // constructor, because it subscribes a handler before returning.
                    PropertyChanged(this, new PropertyChangedEventArgs("IsInZoomMode"));
                }
            }
        }

        private CustomDisplayTimeWindowType customDisplayTimeWindowType;
        /// <summary>
        /// If IsInZoomMode is "False", set what kind of timewindow will be used.
        /// valid only when isInZoomMode is false
        /// </summary>
        public CustomDisplayTimeWindowType CustomDisplayTimeWindowType
        {
            get { return customDisplayTimeWindowType; }
            set
            {
                // The early return keeps an unchanged assignment from raising the event and
                // triggering a display-range recomputation.
                if (value == customDisplayTimeWindowType) return;
                this.customDisplayTimeWindowType = value;
                PropertyChanged(this, new PropertyChangedEventArgs("CustomDisplayTimeWindowType"));
            }
        }

        /// <summary>
        /// Starts as a placeholder with an empty name and a zero transition that is not a member of
        /// Channels, so SelectedChannel is never null before the first selection.
        /// </summary>
        private IntegrationTarget selectedChannel = new IntegrationTarget("", new Transition(0, 0, 0, Polarity.Positive), 0, 0, IntegrationTargetType.NotDefined, null, null);
        public IntegrationTarget SelectedChannel
        {
            get { return selectedChannel; }
            // Unlike SelectedTarget, this raises the event even when the same channel is assigned
            // again, so reselecting a channel still regroups areas and recomputes display ranges.
            private set { selectedChannel = value; PropertyChanged(this, new PropertyChangedEventArgs("SelectedChannel")); }
        }

        /// <summary>
        /// Returns false and changes nothing when the channel is not in Channels. Otherwise the
        /// selection event fires first, switching the current type to Channel and recomputing. In
        /// Channel mode the target is then cleared, and every other channel's IsSelected flag is
        /// reset. The chosen channel's own flag is not touched here.
        /// </summary>
        public bool SelectChannel(IntegrationTarget channel)
        {
            if (Channels.Contains(channel))
            {
                SelectedChannel = channel;
                if (this.analyzerMode == AnalyzerMode.Channel)
                {
                    DeselectTarget();
                }
                foreach (IntegrationTarget ch in Channels)
                {
                    if (ch != selectedChannel)
                    {
                        ch.IsSelected = false;
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Placeholder in the same form as the initial selected channel, so SelectedTarget is
        /// non-null until it is explicitly cleared.
        /// </summary>
        private IntegrationTarget selectedTarget = new IntegrationTarget("", new Transition(0, 0, 0, Polarity.Positive), 0, 0, IntegrationTargetType.NotDefined, null, null);
        public IntegrationTarget SelectedTarget
        {
            get { return selectedTarget; }
            private set
            {
                // Raises only on a real change. Assigning null still raises, but the self-handler
                // ignores a null target, so the current type and the grouped areas stay as they
                // were.
                if (selectedTarget != value) { selectedTarget = value; PropertyChanged(this, new PropertyChangedEventArgs("SelectedTarget")); }
            }
        }

        /// <summary>
        /// Accepts only members of Targets and returns false without changes for anything else.
        /// Selecting a target switches the current type to Target through the event.
        /// </summary>
        public bool SelectTarget(IntegrationTarget target)
        {
            if (Targets.Contains(target))
            {
                SelectedTarget = target;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the selection without switching the current type back to Channel. The grouped
        /// areas for the previous target stay in place until a channel is selected again.
        /// </summary>
        public void DeselectTarget()
        {
            SelectedTarget = null;
        }

        /// <summary>
        /// Each tag maps to a sequence holding one list of areas for every data file whose sample
        /// name contains the tag. The sequences are lazy LINQ queries, so they read the areas at
        /// the time they are enumerated, not when they are built.
        /// </summary>
        private Dictionary<string, IEnumerable<List<double>>> groupedAreasForSelectedChannel = new Dictionary<string, IEnumerable<List<double>>>();
        private Dictionary<string, IEnumerable<List<double>>> groupedAreasForSelectedTarget = new Dictionary<string, IEnumerable<List<double>>>();

        public Dictionary<string, IEnumerable<List<double>>> GroupedAreasForSelectedChannel
        {
            get => groupedAreasForSelectedChannel;
            private set
            {
                if (groupedAreasForSelectedChannel != value)
                {
                    groupedAreasForSelectedChannel = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GroupedAreasForSelectedChannel)));
                }
            }
        }
        public Dictionary<string, IEnumerable<List<double>>> GroupedAreasForSelectedTarget
        {
            get => groupedAreasForSelectedTarget;
            private set
            {
                if (groupedAreasForSelectedTarget != value)
                {
                    groupedAreasForSelectedTarget = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GroupedAreasForSelectedTarget)));
                }
            }
        }
        /// <summary>
        /// Returns the dictionary that matches the current type. The null arm covers only enum
        /// values outside the two declared members.
        /// </summary>
        public Dictionary<string, IEnumerable<List<double>>> GroupedAreas
        {
            get
            {
                return this.currentTargetType switch
                {
                    CurrentTargetType.Channel => GroupedAreasForSelectedChannel,
                    CurrentTargetType.Target => GroupedAreasForSelectedTarget,
                    _ => null,
                };
            }
        }

        private void Target_IntegrationTimeWindow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "start":
                case "end":
                    break;
                default:
                    break;
            }
        }


        public bool TargetsAreResolved { get; set; }
        public bool IsDeisotoped { get; set; }

        /// <summary>
        /// Builds a new collection on every read, as a snapshot of the targets flagged as internal
        /// standards. Editing the returned collection does not change Targets. Bound views are
        /// refreshed by the InternalStandards event raised when a target's flag changes.
        /// </summary>
        public ObservableCollection<IntegrationTarget> InternalStandards
        {
            get => new ObservableCollection<IntegrationTarget>(Targets.Where(target => target.IsInternalStandard));
        }


        #region Plot

        /// <summary>
        /// UpdateDisplayRanges edits these two objects in place rather than replacing them, so
        /// references handed out earlier keep showing the current range.
        /// </summary>
        private TimeWindow displayTimeWindow = new TimeWindow();
        private IntensityRange displayIntensityRange = new IntensityRange();

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// The properties are assigned before the self-subscription. Their setters' events
        /// therefore reach no handler during construction, and no grouping or display calculation
        /// runs until the instance is fully built.
        /// </summary>
        public Analyzer2()
        {
            DataFiles = new List<DataFile>();
            Channels = new HashSet<IntegrationTarget>();
            Targets = new ObservableCollection<IntegrationTarget>();
            LibraryItems = new HashSet<IntegrationTarget>();
            GroupingTags = new HashSet<string>();

            GroupedAreasForSelectedChannel = new Dictionary<string, IEnumerable<List<double>>>();

            TargetsAreResolved = false;
            IsDeisotoped = false;

            // From here on, every property event this class raises also runs the recomputation
            // logic in Analyzer2_PropertyChanged.
            this.PropertyChanged += Analyzer2_PropertyChanged;
        }

        /// <summary>
        /// Routes the class's own events to recomputation. Data-file and selection changes regroup
        /// areas and then recompute display ranges, in that order. Window-type and zoom changes
        /// only recompute the ranges, and tag changes only regroup. The DisplayTimeWindow event
        /// raised at the end of UpdateDisplayRanges has no case here, so it does not recurse.
        /// </summary>
        private void Analyzer2_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(DataFiles):
                    UpdateGroupedAreas();
                    UpdateDisplayRanges();
                    break;
                case nameof(SelectedChannel):
                    // The type must be set before UpdateGroupedAreas, because that method branches
                    // on it.
                    this.currentTargetType = CurrentTargetType.Channel;
                    UpdateGroupedAreas();
                    UpdateDisplayRanges();
                    break;
                case nameof(SelectedTarget):
                    // A null target comes from DeselectTarget. It is skipped so the previous
                    // grouping and ranges stay, and so the target-side code, which reads
                    // SelectedTarget's members, never runs on null.
                    if (this.SelectedTarget != null)
                    {
                        this.currentTargetType = CurrentTargetType.Target;
                        UpdateGroupedAreas();
                        UpdateDisplayRanges();
                    }
                    break;
                case nameof(CustomDisplayTimeWindowType):
                    UpdateDisplayRanges();
                    break;
                case nameof(IsInZoomMode):
                    UpdateDisplayRanges();
                    break;
                case nameof(GroupingTags):
                    UpdateGroupedAreas();
                    break;
            }
        }

        /// <summary>
        /// Timewindow shown in small graph.
        /// </summary>
        public TimeWindow DisplayTimeWindow
        {
            get
            {
                return displayTimeWindow;
            }
            // Replaces the window object without raising an event. Listeners see the new object
            // only after the next DisplayTimeWindow event from UpdateDisplayRanges.
            set
            {
                displayTimeWindow = value;
            }
        }

        /// <summary>
        /// Intensityrange shown in small graph.
        /// </summary>
        public IntensityRange DisplayIntensityRange
        {
            get
            {
                return displayIntensityRange;
            }
            set
            {
                displayIntensityRange = value;
            }
        }

        /// <summary>
        /// Rebuilds only the dictionary for the current type. The new empty dictionary is assigned
        /// first, which raises its change event, and the tag entries are added to it afterwards.
        /// Keys come from a HashSet, so Add never meets a duplicate tag. Tags are compared
        /// case-insensitively as substrings: for example, tag "qc" matches the sample "Pool_QC_01".
        /// </summary>
        private void UpdateGroupedAreas()
        {
            switch (this.currentTargetType)
            {
                case CurrentTargetType.Channel:
                    this.GroupedAreasForSelectedChannel = new Dictionary<string, IEnumerable<List<double>>>();
                    foreach (string tag in GroupingTags)
                    {
                        // Flattens the channel's area table over all of its keyed entries, keeps
                        // the per-file area lists whose file sample name contains the tag, and
                        // later projects each list down to its Area values.
                        var coll = SelectedChannel.AreasOfRegionOfInterests
                        .SelectMany(item => item.Value)
                        .Where(item => item.Key.SampleName.IndexOf(tag, StringComparison.CurrentCultureIgnoreCase) >= 0)
                        .Select(item => item.Value);
                        GroupedAreasForSelectedChannel.Add(tag, coll.Select(collection => new List<double>(collection.Select(item => item.Area))));
                    }
                    break;
                // Only Channel mode fills entries here, and only from the part of the target's
                // area table keyed by the selected channel. In Target mode the dictionary is
                // replaced and stays empty.
                case CurrentTargetType.Target:
                    this.GroupedAreasForSelectedTarget = new Dictionary<string, IEnumerable<List<double>>>();
                    foreach (string tag in GroupingTags)
                    {
                        if (this.analyzerMode == AnalyzerMode.Channel)
                        {
                            var coll = SelectedTarget.AreasOfRegionOfInterests
                           .Where(item => item.Key == this.selectedChannel)
                           .SelectMany(item => item.Value)
                           .Where(item => item.Key.SampleName.IndexOf(tag, StringComparison.CurrentCultureIgnoreCase) >= 0)
                           .Select(item => item.Value);
                            GroupedAreasForSelectedTarget.Add(tag, coll.Select(collection => new List<double>(collection.Select(item => item.Area))));
                        }
                    }
                    break;
            }
        }

        #region DisplayTimeWindowCalculation

        /// <summary>
        /// Recomputes the small-graph time window and intensity range in place. Without a selected
        /// channel that has at least one non-null trace list, it falls back to 0–60 for time and
        /// 0–1 for intensity. Otherwise it picks the target and the per-file traces to measure, and
        /// then applies the zoom setting and window type. It finishes by raising a single
        /// DisplayTimeWindow event, which also stands for the intensity range.
        /// </summary>
        public void UpdateDisplayRanges()
        {
            if (SelectedChannel != null && SelectedChannel.TargetTraces.Where(trs => trs.Value != null).Count() > 0)
            {
                // These defaults to the selected channel apply unless the current type is Target
                // and gets overridden below.
                IntegrationTarget tgt = SelectedChannel;
                Dictionary<DataFile, List<SingleTrace>> trc = SelectedChannel.TargetTraces;
                switch (this.currentTargetType)
                {
                    case CurrentTargetType.Channel:
                        tgt = this.SelectedChannel;
                        trc = SelectedChannel.TargetTraces;
                        break;
                    case CurrentTargetType.Target:
                        tgt = this.SelectedTarget;
                        if (this.analyzerMode == AnalyzerMode.Target)
                        { 
                            // Merges the trace lists of every target related to the selected
                            // target into one dictionary keyed by data file. ToDictionary throws
                            // if two related targets carry the same data file.
                            trc = this.SelectedTarget.RelatedTargets.SelectMany(item => item.TargetTraces).ToDictionary(x => x.Key, x => x.Value); 
                        }
                        else if (this.analyzerMode == AnalyzerMode.Channel)
                        {
                            // In Channel mode, only the selected channel's traces count, and only
                            // if it is among the selected target's related targets. Otherwise the
                            // dictionary is empty.
                            trc = this.SelectedTarget.RelatedTargets.Where(item => item == this.SelectedChannel).SelectMany(item => item.TargetTraces).ToDictionary(x => x.Key, x => x.Value);
                        }
                        break;
                }

                // The zoomed branch runs only for a real true value. Both false and null take the
                // full-data branch below, which does not look at CustomDisplayTimeWindowType at
                // all.
                if (this.IsInZoomMode.HasValue && this.IsInZoomMode.Value)
                {
                    switch (this.CustomDisplayTimeWindowType)
                    {
                        case CustomDisplayTimeWindowType.DataContainingRegion:
                            // Spans all data. Time runs from the earliest trace start to the
                            // latest trace end across non-empty lists, and intensity uses the
                            // processed Intensity arrays, not the original ones.
                            DisplayTimeWindow.start = trc.Where(trs => trs.Value != null && trs.Value.Count > 0).Min(trs => trs.Value.Where(tr => tr != null).Min(tr => tr.StartTime));
                            DisplayTimeWindow.end = trc.Where(trs => trs.Value != null && trs.Value.Count > 0).Max(trs => trs.Value.Where(tr => tr != null).Max(tr => tr.EndTime));
                            this.DisplayIntensityRange.min = trc.Where(trs => trs.Value != null && trs.Value.Count > 0).Min(trs => trs.Value.Where(tr => tr != null).Min(tr => tr.Intensity.Min()));
                            this.DisplayIntensityRange.max = trc.Where(trs => trs.Value != null && trs.Value.Count > 0).Max(trs => trs.Value.Where(tr => tr != null).Max(tr => tr.Intensity.Max()));
                            break;
                        // Uses the target's integration window as-is for time and leaves the
                        // intensity range at its previous values.
                        case CustomDisplayTimeWindowType.IntegrationTimeWindow:
                            DisplayTimeWindow.start = tgt.IntegrationTimeWindow.start;
                            DisplayTimeWindow.end = tgt.IntegrationTimeWindow.end;
                            break;
                        // Widens the integration window by 1.5 widths on each side and clips it to
                        // the data extent. Example: window 10–12 gives width 2 and a raw window of
                        // 7–15. With traces spanning 8–20 it becomes 8–15. The intensity minimum
                        // comes from the original intensity over the widened window, and the
                        // maximum only from inside the integration window.
                        case CustomDisplayTimeWindowType.IntegrationTimeWindowWithMargin:
                            double s = tgt.IntegrationTimeWindow.start;
                            double e = tgt.IntegrationTimeWindow.end;
                            var integrationTw = new TimeWindow { start = s, end = e };
                            double width = e - s;
                            // A zero-width window would give no margin. The case exits, leaving
                            // both the time window and the intensity range unchanged.
                            if (s == e) break;//幅が0の場合
                            DisplayTimeWindow.start = s - 1.5 * width;
                            DisplayTimeWindow.end = e + 1.5 * width;
                            DisplayTimeWindow.start = Math.Max(DisplayTimeWindow.start, trc.Where(trs => trs.Value != null && trs.Value.Count > 0).Min(trs => trs.Value.Where(tr => tr != null).Min(tr => tr.StartTime)));
                            DisplayTimeWindow.end = Math.Min(DisplayTimeWindow.end, trc.Where(trs => trs.Value != null && trs.Value.Count > 0).Max(trs => trs.Value.Where(tr => tr != null).Max(tr => tr.EndTime)));
                            DisplayIntensityRange.min = trc.Where(trs => trs.Value != null && trs.Value.Count > 0).Min(trs => trs.Value.Min(tr => tr.OriginalIntensityRange(DisplayTimeWindow).min));
                            DisplayIntensityRange.max = trc.Where(trs => trs.Value != null && trs.Value.Count > 0).Max(trs => trs.Value.Max(tr => tr.OriginalIntensityRange(integrationTw).max));
                            break;
                        default: break;
                    }
                }
                else
                {
                    // Full-data view: the span of all non-empty traces, with intensity taken from
                    // the original, unprocessed arrays.
                    DisplayTimeWindow.start = trc.Where(trs => trs.Value != null && trs.Value.Count > 0).Min(trs => trs.Value.Where(tr => tr != null).Min(tr => tr.StartTime));
                    DisplayTimeWindow.end = trc.Where(trs => trs.Value != null && trs.Value.Count > 0).Max(trs => trs.Value.Where(tr => tr != null).Max(tr => tr.EndTime));
                    DisplayIntensityRange.min = trc.Where(trs => trs.Value != null && trs.Value.Count > 0).Min(trs => trs.Value.Where(tr => tr != null).Min(tr => tr.OriginalIntensity.Min()));
                    DisplayIntensityRange.max = trc.Where(trs => trs.Value != null && trs.Value.Count > 0).Max(trs => trs.Value.Where(tr => tr != null).Max(tr => tr.OriginalIntensity.Max()));
                }
            }
            else
            {
                // Fallback used when nothing is selected or the selected channel has no traces,
                // for example before any data file is loaded.
                DisplayTimeWindow.start = 0;
                DisplayTimeWindow.end = 60;
                this.DisplayIntensityRange.min = 0;
                this.DisplayIntensityRange.max = 1;
            }

            this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(DisplayTimeWindow)));

        }
        /// <summary>
        /// Only recomputes the display ranges, so the margin view follows a changed integration
        /// window.
        /// </summary>
        public void IntegrationEndTimeDetermined()
        {
            UpdateDisplayRanges();
        }

        #endregion
        
        #region AddDeleteDataFiles

        /// <summary>
        /// Data files already present are ignored. Existing channels receive the file first. The
        /// file is then added to DataFiles before new channels are created, because AddChannel
        /// hands every file in DataFiles to a new channel, and that list must already include this
        /// one.
        /// </summary>
        public async void AddDataFile(DataFile datafile)
        {
            if (DataFiles.Contains(datafile)) return;

            //もうロードされたcromatogramに関しては一つ一つスキャンする
            if (Channels.Count > 0)//すでにターゲットが設定されていた場合
            {
                foreach (var channel in Channels)
                {
                    channel.AddDataFile(datafile);
                }
            }
            DataFiles.Add(datafile);
            //新しいターゲットを探す
            var submit = datafile.Traces.Select(tr =>
            {
                // The check runs per trace while ToList evaluates the query in order. A transition
                // seen twice in one file therefore creates only one channel, because the first
                // pass adds it to Channels before the second is checked. The bool results are
                // discarded; the query is run only for this side effect.
                if (Channels.Any(t => t.TargetType == IntegrationTargetType.Channel && t.Transition.Equals(tr.Transition))) return true;
                this.AddChannelForTransition(tr.Transition);
                return false;
            }).ToList();
            // Targets compute their areas for the new file only after all channels for its
            // transitions exist.
            foreach (var target in Targets)
            {
                target.CalculateAreaForDataFile(datafile);
            }

            datafile.PropertyChanged += Datafile_PropertyChanged;
            // Raising DataFiles makes the self-handler regroup areas and recompute display ranges
            // with the new file included.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.DataFiles)));
        }

        /// <summary>
        /// Only level or type changes on files that are Standard after the change rebuild
        /// calibration curves. A file switched away from Standard does not trigger a rebuild here.
        /// </summary>
        private void Datafile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DataFile df = sender as DataFile;
            switch (e.PropertyName)
            {
                case nameof(DataFile.Level):
                    if (df.DataFileType == DataFileType.Standard) UpdateCalibrationCurve(df);
                    break;
                case nameof(DataFile.DataFileType):
                    if (df.DataFileType == DataFileType.Standard) UpdateCalibrationCurve(df);
                    break;
            }
        }

        /// <summary>
        /// The data file argument is not used; every target's calibration curve is rebuilt.
        /// </summary>
        public void UpdateCalibrationCurve(DataFile dataFile)
        {
            foreach (var target in Targets)
            {
                target.UpdateClibrationCurve();
            }
        }

        /// <summary>
        /// Each channel and target call is repeated until it reports true. Channel-typed channels
        /// left without any non-empty trace list are then dropped, every occurrence of the file is
        /// removed from DataFiles, the handler is detached, and the DataFiles event triggers
        /// regrouping and a display update.
        /// </summary>
        public void RemoveDataFile(DataFile datafile)
        {
            //ターゲットからそのデータフィルを破棄
            foreach (var channel in Channels)
            {
                while (!channel.RemoveDataFile(datafile)) ;
            }

            foreach (var target in Targets)
            {
                while (!target.RemoveDataFile(datafile)) ;
            }

            // Example: a channel whose only traces came from the removed file now has no non-empty
            // lists and is removed. A channel that still has traces in another file stays.
            Channels.RemoveWhere(channel => channel.TargetType == IntegrationTargetType.Channel && channel.TargetTraces.Count(kvp => kvp.Value != null && kvp.Value.Count > 0) == 0);
            while (DataFiles.Remove(datafile)) ;
            datafile.PropertyChanged -= Datafile_PropertyChanged;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.DataFiles)));
        }

        #endregion



        /// <summary>
        /// Accepts only Target-typed targets not already present, and returns null otherwise. The
        /// target links to every channel without tolerance, while each channel links back using the
        /// target's own tolerance, both with registration. Areas are calculated before the target
        /// joins Targets. Both property handlers and the window handler are attached. No Targets
        /// event is raised here; AddTargets raises one for the whole batch.
        /// </summary>
        private IntegrationTarget AddTarget(IntegrationTarget target)
        {
            if (!Targets.Contains(target))
            {
                switch (target.TargetType)
                {
                    case IntegrationTargetType.Target:
                        //このターゲットをChannelsに加える
                        target.AddRelatedTargetsWithTargets(this.Channels, recursively: false, tolerance: null, register: true);
                        //ChannelsにこのターゲットをRegisterする
                        foreach (IntegrationTarget channel in this.Channels)
                        {
                            channel.AddRelatedTargetsWithTargets(new List<IntegrationTarget> { target }, recursively: false, tolerance: target.Tolerance, register: true);
                        }

                        target.CalculateAreaForAllDataFiles();
                        Targets.Add(target);
                        target.PropertyChanged += Target_PropertyChanged;
                        target.PropertyChanged += IntegrationTarget_PropertyChanged;
                        target.IntegrationTimeWindow.PropertyChanged += this.Target_IntegrationTimeWindow_PropertyChanged;
                        return target;
                    default:
                        return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// ToList runs AddTarget once per input item. The result lists only the targets actually
        /// added. Null is returned when the input is null or empty, or when nothing was accepted,
        /// and in that case no event is raised.
        /// </summary>
        public IEnumerable<IntegrationTarget> AddTargets(IEnumerable<IntegrationTarget> targets)
        {
            if (targets != null && targets.Count() > 0)
            {
                var registeredTargets = targets.Select(target => AddTarget(target)).Where(item => item != null).ToList();
                if (registeredTargets?.Count > 0)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Targets)));
                    return registeredTargets;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes the target from the related lists of its Channel-typed related targets, then
        /// from Targets. The result is whether it was in Targets. Its event handlers stay attached.
        /// </summary>
        private bool RemoveTarget(IntegrationTarget target)
        {
            foreach (var channel in target.RelatedTargets.Where(item => item.TargetType == IntegrationTargetType.Channel))
            {
                channel.RelatedTargets.Remove(target);
            }
            return Targets.Remove(target);
        }
        /// <summary>
        /// This is an iterator, so nothing is removed until the caller enumerates the result, and
        /// each further enumeration repeats the removals. The input is enumerated once for the
        /// count check and again for the removals. Null entries are skipped.
        /// </summary>
        public IEnumerable<bool> RemoveTargets(IEnumerable<IntegrationTarget> targets)
        {
            if (targets == null) yield break;

            targets = targets.Where(target => target != null);
            if (targets.Count() == 0) yield break;

            foreach (IntegrationTarget target in targets)
            {
                yield return RemoveTarget(target);
            }
        }


        //ターゲットの追加
        public async Task<IEnumerable<IntegrationTarget>> AddLibraryItems(IEnumerable<IntegrationTarget> targets)
        {
            // Keeps only Reference-typed items not already in LibraryItems, without duplicates.
            // Channels link to them with a default tolerance and without registration, so the
            // items do not link back. The work runs on a background task, and LibraryItems is
            // replaced by a new set only after it completes. The task result is null on every
            // path, so callers learn of changes through the LibraryItems event.
            if (targets != null && targets.Count() > 0)
            {
                var _targets = targets.Where(item => !LibraryItems.Contains(item) && item.TargetType == IntegrationTargetType.Reference).Distinct().ToList();
                await Task.Run(() =>
                {
                    foreach (var channel in Channels.AsParallel())
                    {
                        channel.AddRelatedTargetsWithTargets(_targets, recursively: false, tolerance: new TransitionTolerance(), register: false);
                    }

                    foreach (var lib in _targets.AsParallel())
                    {
                        lib.PropertyChanged += Target_PropertyChanged;
                        lib.IntegrationTimeWindow.PropertyChanged += Target_IntegrationTimeWindow_PropertyChanged;
                    }
                });
                LibraryItems = new HashSet<IntegrationTarget>(LibraryItems.Concat(_targets));

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LibraryItems)));
            }
            return null;
        }

        /// <summary>
        /// A channel made from a transition is named by its transition string, starts with an
        /// integration window of 0–120, and has zero tolerance on Q1, Q3 and CE.
        /// </summary>
        private void AddChannelForTransition(Transition transition)
        {
            IntegrationTarget ch = new IntegrationTarget(transition.TransitionString, transition, 0, 120, IntegrationTargetType.Channel, this);
            ch.Tolerance = new TransitionTolerance() { Q1 = 0, Q3 = 0, CE = 0 };
            AddChannel(ch);
        }
        /// <summary>
        /// Returns null for a channel already present or for a non-Channel type. The channel links
        /// to library items (default tolerance, no registration) and to targets in both directions
        /// (no tolerance, registered). It then receives every loaded data file and gets its
        /// handlers, and only after that joins Channels, so it is fully set up before the Channels
        /// event is raised.
        /// </summary>
        private IntegrationTarget AddChannel(IntegrationTarget channel)
        {
            if (!Channels.Contains(channel))
            {
                switch (channel.TargetType)
                {
                    case IntegrationTargetType.Channel:

                        channel.AddRelatedTargetsWithTargets(this.LibraryItems, tolerance: new TransitionTolerance(), recursively: false, register: false);

                        channel.AddRelatedTargetsWithTargets(this.Targets, recursively: false, tolerance: null, register: true);
                        foreach (var target in Targets)
                        {
                            target.AddRelatedTargetsWithTargets(new List<IntegrationTarget> { channel }, recursively: false, tolerance: null, register: true);
                        }

                        //datafilesの結果を再計算
                        if (this.DataFiles.Count > 0)
                        {
                            foreach (var df in DataFiles)
                            {
                                channel.AddDataFile(df);
                            }
                        }

                        channel.PropertyChanged += Target_PropertyChanged;
                        channel.IntegrationTimeWindow.PropertyChanged += Target_IntegrationTimeWindow_PropertyChanged;
                        Channels.Add(channel);
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Channels)));
                        return channel;
                    default:
                        return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Forwards a compound name change under the same property name, which the self-handler
        /// does not act on. Area changes regroup for whichever selection is current.
        /// </summary>
        private void Target_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IntegrationTarget.CompoundName):
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IntegrationTarget.CompoundName)));
                    break;
                case nameof(IntegrationTarget.AreasOfRegionOfInterests):
                    UpdateGroupedAreas();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Every data file's TotalArea is set to 0 before recalculating. Channel-typed channels are
        /// done first, then Target-typed targets, and finally areas are regrouped.
        /// </summary>
        public void CalculateAllAreas()
        {
            //計算をすべて初期化して更新しなおす
            Parallel.ForEach(DataFiles, df =>
            {
                df.TotalArea = 0;
            });
            foreach (var channel in Channels.Where(item => item.TargetType == IntegrationTargetType.Channel))
            {
                channel.CalculateAreaForAllDataFiles();
            }
            foreach (var tgt in Targets.Where(item => item.TargetType == IntegrationTargetType.Target))
            {
                tgt.CalculateAreaForAllDataFiles();
            }
            UpdateGroupedAreas();
        }

        /// <summary>
        /// Recalculates one file for Channel-typed channels only, on a background task. Targets are
        /// not recalculated here, and TotalArea is not reset. Regrouping runs after the await.
        /// </summary>
        public async void CalculateAreaForDataFile(DataFile df)
        {
            await Task.Run(() =>
            {
                foreach (var channel in Channels.Where(item => item.TargetType == IntegrationTargetType.Channel))
                {
                    channel.CalculateAreaForDataFile(df);
                }
            });
            UpdateGroupedAreas();   
        }

        #region Deisotope

        /// <summary>
        /// すべてのターゲットの同位体クロストークを計算する。
        /// </summary>
        public void ResolveAllIsotopeEffects(DeisotopeStrategy strategy = DeisotopeStrategy.Aggressive)
        {
            ObservableCollection<IntegrationTarget> channels;
            // Channels are ordered by their Transition comparison, then paired with earlier
            // entries for isotope crosstalk.
            channels = new ObservableCollection<IntegrationTarget>(Channels.Where(item => item.TargetType == IntegrationTargetType.Channel).OrderBy(item => item.Transition));//mz昇順。
            for (int i = 0; i < channels.Count; i++)
            {
                // Walks back from channel i and stops at the first earlier channel whose Q1 lies
                // more than depth plus Q1 tolerance below. Example: Q1 500, depth 3, tolerance 0.5
                // pairs with earlier channels down to Q1 496.5 and stops at 496.4. Each pair uses
                // channel i's Q1 and Q3 tolerances.
                for (int j = i - 1; j >= 0; j--)
                {
                    if (channels[i].Transition.Q1 > channels[j].Transition.Q1 + channels[i].DepthOfDeisotoping + channels[i].Tolerance.Q1) break;
                    channels[i].AddDeisotopedByTarget(channels[j], strategy, tolerance_Q1: channels[i].Tolerance.Q1, tolerance_Q3: channels[i].Tolerance.Q3);
                }
            }
            UpdateGroupedAreas();
        }

        /// <summary>
        /// Runs the same pairing pass and regrouping as ResolveAllIsotopeEffects, with a string
        /// result.
        /// </summary>
        public string ResolveAllIsotopeEffects2(DeisotopeStrategy strategy = DeisotopeStrategy.Aggressive)
        {
            ObservableCollection<IntegrationTarget> channels;
            channels = new ObservableCollection<IntegrationTarget>(Channels.Where(item => item.TargetType == IntegrationTargetType.Channel).OrderBy(item => item.Transition));//mz昇順。
            for (int i = 0; i < channels.Count; i++)
            {
                for (int j = i - 1; j >= 0; j--)
                {
                    if (channels[i].Transition.Q1 > channels[j].Transition.Q1 + channels[i].DepthOfDeisotoping+channels[i].Tolerance.Q1) break;
                    channels[i].AddDeisotopedByTarget(channels[j], strategy, tolerance_Q1: channels[i].Tolerance.Q1, tolerance_Q3: channels[i].Tolerance.Q3);
                }
            }
            UpdateGroupedAreas();
            return string.Empty;
        }

        //For original Q1/Q3 data, selected DeisotopedBy subtraction
        /// <summary>
        /// すべてのターゲットの原形波形を引く。
        /// </summary>
        public void DeisotopeAllTargets(DeisotopeStrategy strategy = DeisotopeStrategy.Aggressive)
        {

            ObservableCollection<IntegrationTarget> channels;

            // Only Channel-typed channels with at least one deisotoping source are processed, in
            // ascending Transition order. Areas are not regrouped here.
            channels = new ObservableCollection<IntegrationTarget>(Channels.Where(item => item.TargetType == IntegrationTargetType.Channel && item.DeisotopedByTargets != null && item.DeisotopedByTargets.Count > 0).OrderBy(item => item.Transition));//mz昇順。

            foreach (var channel in channels)
            {
                channel.Deisotope(strategy);
            }
            this.IsDeisotoped = true;
        }

        /// <summary>
        /// Rewinds every trace of the channels with deisotoping sources to its original data and
        /// clears the IsDeisotoped flag. Areas are not recalculated here.
        /// </summary>
        public void RemoveDeisotopingResultsForAllTargets()
        {
            ObservableCollection<IntegrationTarget> channels;
            channels = new ObservableCollection<IntegrationTarget>(Channels.Where(item => item.TargetType == IntegrationTargetType.Channel && item.DeisotopedByTargets != null && item.DeisotopedByTargets.Count > 0).OrderBy(item => item.Transition));//mz昇順。

            foreach (var channel in channels)
            {
                foreach (var trc in channel.TargetTraces.Values.Where(item => item != null).SelectMany(item => item))
                {
                    trc.TraceData.RewindToOriginal();
                }
            }
            this.IsDeisotoped = false;
        }

        /// <summary>
        /// Sums the DeisotopeTargets counts of every channel, whatever its type.
        /// </summary>
        public int CountDeisotopingNumbers()
        {
            int cnt = 0;
            foreach (IntegrationTarget channel in this.Channels)
            {
                cnt += channel.DeisotopeTargets.Count();
            }
            return cnt;
        }

        #endregion

        #region Results

        /// <summary>
        /// Builds a tab-separated table with one row per channel, data file and trace variant.
        /// Channels without trace data and files with a null trace list are skipped. Header keys
        /// equal their titles. Numbers use ToString, so they follow the current culture's number
        /// format.
        /// </summary>
        public string ResultText
        {
            get
            {
                TsvBuilder table = new TsvBuilder();
                Dictionary<string, string> dict = new Dictionary<string, string>();
                dict.Add("IsDeisotoped", "IsDeisotoped");
                dict.Add("SampleName", "SampleName");
                dict.Add("FileName", "FileName");
                dict.Add("Target", "Target");
                dict.Add("PutativeCompoundNames", "PutativeCompoundNames");
                dict.Add("Polarity", "Polarity");
                dict.Add("MS2Type", "MS2Type");
                dict.Add("Q1", "Q1");
                dict.Add("Q1(actual)", "Q1(actual)");
                dict.Add("Q3", "Q3");
                dict.Add("Q3(actual)", "Q3(actual)");
                dict.Add("CE", "CE");
                dict.Add("CE(actual)", "CE(actual)");
                dict.Add("Integration_StartTime", "Integration_StartTime");
                dict.Add("Integration_StartTime(actual)", "Integration_StartTime(actual)");
                dict.Add("Integration_EndTime", "Integration_EndTime");
                dict.Add("Integration_EndTime(actual)", "Integration_EndTime(actual)");
                dict.Add("Chromatogram_StartTime", "Chromatogram_StartTime");
                dict.Add("Chromatogram_EndTime", "Chromatogram_EndTime");
                dict.Add("Area", "Area");
                dict.Add("Sample_TotalArea", "Sample_TotalArea");
                dict.Add("Fraction(ppm)", "Fraction(ppm)");
                dict.Add("Chromatogram_TotalArea", "Chromatogram_TotalArea");
                dict.Add("Chromatograms_TotalArea", "Chromatograms_TotalArea");
                dict.Add("Chromatogram_MaxIntensity", "Chromatogram_MaxIntensity");
                dict.Add("Variant", "Variant");
                table.SetHeader(dict);
                List<IDictionary<string, string>> list = new List<IDictionary<string, string>>();
                // Computed once per file, because each file's signal total is repeated on every
                // row for that file.
                var totalAreas = new Dictionary<DataFile, double>();
                foreach (var df in this.DataFiles)
                {
                    totalAreas[df] = df.GetTotalSignal();
                }
                foreach (var channel in this.Channels.OrderBy(item => item.Transition))
                {
                    if (channel.HasTraceData)
                    {
                        foreach (DataFile df in channel.DataFiles)
                        {
                            if (channel.TargetTraces[df] != null)
                            {
                                for (int i = 0; i < channel.TargetTraces[df].Count; i++)
                                {
                                    // Variant i of this trace list matches entry i of the
                                    // channel's own per-file area list, which is indexed by the
                                    // same value.
                                    var trc = channel.TargetTraces[df];
                                    Dictionary<string, string> row = new Dictionary<string, string>();
                                    if (this.IsDeisotoped) { row.Add("IsDeisotoped", "Deisotoped"); }
                                    else { row.Add("IsDeisotoped", "NotDeisotoped"); }
                                    row.Add("SampleName", df.SampleName);
                                    row.Add("FileName", df.FileName);
                                    row.Add("Target", channel.CompoundName);
                                    row.Add("PutativeCompoundNames", channel.RelatedReferencesString);
                                    row.Add("Polarity", channel.Transition.Polarity.ToString());
                                    row.Add("MS2Type", channel.MS2FormulaType.ToString());
                                    row.Add("Q1", channel.Transition.Q1.ToString());
                                    row.Add("Q1(actual)", trc[i].Transition.Q1.ToString());
                                    row.Add("Q3", channel.Transition.Q3.ToString());
                                    row.Add("Q3(actual)", trc[i].Transition.Q3.ToString());
                                    if (channel.Transition.CE < 0) row.Add("CE", "n.a."); else row.Add("CE", channel.Transition.CE.ToString());
                                    if (trc[i].Transition.CE < 0) row.Add("CE(actual)", "n.a."); else row.Add("CE(actual)", trc[i].Transition.CE.ToString());
                                    row.Add("Integration_StartTime", channel.IntegrationTimeWindow.start.ToString());
                                    // Maps the aligned integration bound back onto this file's own
                                    // time axis through its inverted anchor points, giving the
                                    // time actually integrated in that file.
                                    var ist = Points.Lerp(channel.IntegrationTimeWindow.start, df.RetentionTimeAnchorPoints_Inverted, true);
                                    row.Add("Integration_StartTime(actual)", ist.ToString());
                                    row.Add("Integration_EndTime", channel.IntegrationTimeWindow.end.ToString());
                                    var iet = Points.Lerp(channel.IntegrationTimeWindow.end, df.RetentionTimeAnchorPoints_Inverted, true);
                                    row.Add("Integration_EndTime(actual)", iet.ToString());
                                    row.Add("Chromatogram_StartTime", trc[i].StartTime.ToString());
                                    row.Add("Chromatogram_EndTime", trc[i].EndTime.ToString());
                                    // Negative areas are written as "n.a.".
                                    if (channel.AreasOfRegionOfInterests[channel][df][i].Area >= 0)
                                    {
                                        row.Add("Area", channel.AreasOfRegionOfInterests[channel][df][i].Area.ToString());
                                    }
                                    else
                                    {
                                        row.Add("Area", "n.a.");
                                    }
                                    row.Add("Sample_TotalArea", df.TotalArea.ToString());
                                    if (channel.AreasOfRegionOfInterests[channel][df][i].Area >= 0)
                                    {
                                        // Parts per million of the file's TotalArea. Example: area
                                        // 250 with a total of 5,000,000 gives 1,000,000 × 250 /
                                        // 5,000,000 = 50.
                                        row.Add("Fraction(ppm)", ((1000000d * channel.AreasOfRegionOfInterests[channel][df][i].Area) / df.TotalArea).ToString());
                                    }
                                    else
                                    {
                                        row.Add("Fraction(ppm)", "n.a.");
                                    }
                                    row.Add("Chromatogram_TotalArea", trc[i].TotalArea.ToString());
                                    row.Add("Chromatograms_TotalArea", totalAreas[df].ToString());
                                    row.Add("Chromatogram_MaxIntensity", trc[i].Intensity.Max().ToString());
                                    row.Add("Variant", i.ToString());
                                    list.Add(row);
                                }
                            }
                        }
                    }
                }
                table.SetData(list);
                return table.ToString();
            }
        }

        /// <summary>
        /// Same layout as ResultText, with rows per target, related target, data file and variant.
        /// Adds the internal standard name, height and normalized area, and uses the
        /// baseline-corrected area from the target's own table under each related target's key.
        /// </summary>
        public string ResultTargetText
        {
            get
            {
                TsvBuilder table = new TsvBuilder();
                Dictionary<string, string> dict = new Dictionary<string, string>();
                dict.Add("IsDeisotoped", "IsDeisotoped");
                dict.Add("SampleName", "SampleName");
                dict.Add("FileName", "FileName");
                dict.Add("Target", "Target");
                dict.Add("InternalStandard", "InternalStandard");
                dict.Add("PutativeCompoundNames", "PutativeCompoundNames");
                dict.Add("Polarity", "Polarity");
                dict.Add("MS2Type", "MS2Type");
                dict.Add("Q1", "Q1");
                dict.Add("Q1(actual)", "Q1(actual)");
                dict.Add("Q3", "Q3");
                dict.Add("Q3(actual)", "Q3(actual)");
                dict.Add("CE", "CE");
                dict.Add("CE(actual)", "CE(actual)");
                dict.Add("Integration_StartTime", "Integration_StartTime");
                dict.Add("Integration_StartTime(actual)", "Integration_StartTime(actual)");
                dict.Add("Integration_EndTime", "Integration_EndTime");
                dict.Add("Integration_EndTime(actual)", "Integration_EndTime(actual)");
                dict.Add("Chromatogram_StartTime", "Chromatogram_StartTime");
                dict.Add("Chromatogram_EndTime", "Chromatogram_EndTime");
                dict.Add("Area", "Area");
                dict.Add("Height", "Height");
                dict.Add("Normalized_Area", "Normalized_Area");
                dict.Add("Sample_TotalArea", "Sample_TotalArea");
                dict.Add("Fraction(ppm)", "Fraction(ppm)");
                dict.Add("Chromatogram_TotalArea", "Chromatogram_TotalArea");
                dict.Add("Chromatograms_TotalArea", "Chromatograms_TotalArea");
                dict.Add("Chromatogram_MaxIntensity", "Chromatogram_MaxIntensity");
                dict.Add("Variant", "Variant");
                table.SetHeader(dict);
                List<IDictionary<string, string>> list = new List<IDictionary<string, string>>();
                var totalAreas = new Dictionary<DataFile, double>();
                foreach (var df in this.DataFiles)
                {
                    totalAreas[df] = df.GetTotalSignal();
                }
                foreach (var target in this.Targets.OrderBy(item => item.Transition))
                {
                    if (target.RelatedTargets.Count > 0)
                    {
                        foreach (var channel in target.RelatedTargets)
                        {
                            if (channel.HasTraceData)
                            {
                                foreach (DataFile df in channel.DataFiles)
                                {
                                    if (channel.TargetTraces[df] != null)
                                    {
                                        for (int i = 0; i < channel.TargetTraces[df].Count; i++)
                                        {
                                            var trc = channel.TargetTraces[df];
                                            Dictionary<string, string> row = new Dictionary<string, string>();
                                            if (this.IsDeisotoped) { row.Add("IsDeisotoped", "Deisotoped"); }
                                            else { row.Add("IsDeisotoped", "NotDeisotoped"); }
                                            row.Add("SampleName", df.SampleName);
                                            row.Add("FileName", df.FileName);
                                            row.Add("Target", target.CompoundName);
                                            if (target.NormalizedByTarget != null) { row.Add("InternalStandard", target.NormalizedByTarget.CompoundName); }
                                            else { row.Add("InternalStandard", "n.a."); }
                                            row.Add("PutativeCompoundNames", channel.RelatedReferencesString);
                                            row.Add("Polarity", target.Transition.Polarity.ToString());
                                            row.Add("MS2Type", target.MS2FormulaType.ToString());
                                            row.Add("Q1", target.Transition.Q1.ToString());
                                            row.Add("Q1(actual)", trc[i].Transition.Q1.ToString());
                                            row.Add("Q3", target.Transition.Q3.ToString());
                                            row.Add("Q3(actual)", trc[i].Transition.Q3.ToString());
                                            if (target.Transition.CE < 0) row.Add("CE", "n.a."); else row.Add("CE", target.Transition.CE.ToString());
                                            if (trc[i].Transition.CE < 0) row.Add("CE(actual)", "n.a."); else row.Add("CE(actual)", trc[i].Transition.CE.ToString());
                                            row.Add("Integration_StartTime", target.IntegrationTimeWindow.start.ToString());
                                            var ist = Points.Lerp(target.IntegrationTimeWindow.start, df.RetentionTimeAnchorPoints_Inverted, true);
                                            row.Add("Integration_StartTime(actual)", ist.ToString());
                                            row.Add("Integration_EndTime", target.IntegrationTimeWindow.end.ToString());
                                            var iet = Points.Lerp(target.IntegrationTimeWindow.end, df.RetentionTimeAnchorPoints_Inverted, true);
                                            row.Add("Integration_EndTime(actual)", iet.ToString());
                                            row.Add("Chromatogram_StartTime", trc[i].StartTime.ToString());
                                            row.Add("Chromatogram_EndTime", trc[i].EndTime.ToString());


                                            // Missing or empty area entries for this related
                                            // target and file fill all area-derived columns with
                                            // "n.a.".
                                            if (target.AreasOfRegionOfInterests.ContainsKey(channel) && target.AreasOfRegionOfInterests[channel].ContainsKey(df) && target.AreasOfRegionOfInterests[channel][df].Count > 0)
                                            {
                                                if (target.AreasOfRegionOfInterests[channel][df][i].BaselineCorrectedArea >= 0)
                                                {
                                                    row.Add("Area", target.AreasOfRegionOfInterests[channel][df][i].BaselineCorrectedArea.ToString());
                                                }
                                                else
                                                {
                                                    row.Add("Area", "n.a.");
                                                }
                                                if (target.AreasOfRegionOfInterests[channel][df][i].Height >= 0)
                                                {
                                                    row.Add("Height", target.AreasOfRegionOfInterests[channel][df][i].Height.ToString());
                                                }
                                                else
                                                {
                                                    row.Add("Height", "n.a.");
                                                }
                                                // A normalized area is written only when the target
                                                // has an internal standard and the value is
                                                // non-negative.
                                                if (target.NormalizedByTarget != null)
                                                {
                                                    if (target.AreasOfRegionOfInterests[channel][df][i].NormalizedBaselineCorrectedArea >= 0)
                                                    {
                                                        row.Add("Normalized_Area", target.AreasOfRegionOfInterests[channel][df][i].NormalizedBaselineCorrectedArea.ToString());
                                                    }
                                                    else
                                                    {
                                                        row.Add("Normalized_Area", "n.a.");
                                                    }
                                                }
                                                else
                                                {
                                                    row.Add("Normalized_Area", "n.a.");
                                                }
                                                row.Add("Sample_TotalArea", "n.a.");
                                                if (target.AreasOfRegionOfInterests[channel][df][i].Area >= 0)
                                                {
                                                    row.Add("Fraction(ppm)", ("n.a."));
                                                }
                                                else
                                                {
                                                    row.Add("Fraction(ppm)", "n.a.");
                                                }
                                            }
                                            else
                                            {
                                                row.Add("Area", "n.a.");
                                                row.Add("Height", "n.a.");
                                                row.Add("Normalized_Area", "n.a.");
                                                row.Add("Sample_TotalArea", "n.a.");
                                                row.Add("Fraction(ppm)", "n.a.");
                                            }
                                            row.Add("Chromatogram_TotalArea", trc[i].TotalArea.ToString());
                                            row.Add("Chromatograms_TotalArea", totalAreas[df].ToString());
                                            row.Add("Chromatogram_MaxIntensity", trc[i].Intensity.Max().ToString());
                                            row.Add("Variant", i.ToString());
                                            list.Add(row);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                table.SetData(list);
                return table.ToString();
            }
        }

        #endregion

        /// <summary>
        /// Builds a tab-separated MRM method table. Library items named like the references linked
        /// to each target's channels are collected with that target's integration window.
        /// Consecutive similar transitions are merged into one transition at the centre of their
        /// m/z and CE spread, one row per non-overlapping time window. Rows are numbered into
        /// events. Returns an empty string, with no header, when nothing is collected.
        /// </summary>
        public string ConfirmationMRMTransitions()
        {
            TsvBuilder table = new TsvBuilder();
            int eventNum = 0;
            int accModeNum = 0;

            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("Name", "Name");
            dict.Add("Polarity", "Polarity");
            dict.Add("m/z(1)", "m/z(1)");
            dict.Add("m/z(2)", "m/z(2)");
            dict.Add("Target Collision Energy", "Target Collision Energy");
            dict.Add("Start Time", "Start Time");
            dict.Add("End Time", "End Time");
            dict.Add("Ret. Time", "Ret. Time");
            dict.Add("Target Pause Time", "Target Pause Time");
            dict.Add("Target Dwell Time", "Target Dwell Time");
            dict.Add("Type", "Type");
            dict.Add("Acquisition Mode", "Acquisition Mode");
            dict.Add("Event", "Event");
            table.SetHeader(dict);

            List<IDictionary<string, string>> list = new List<IDictionary<string, string>>();

            #region Create Transitions
            var mrms = new List<Tuple<IntegrationTarget, double, double>>();
            List<IntegrationTarget> outputs = new List<IntegrationTarget>();

            // Collects one tuple per library item, target and linking channel, so the same library
            // item can appear many times, each with a different target window.
            foreach (var reg in this.Targets)
            {
                foreach (var ch in reg.RelatedTargets.Where(item => item.TargetType == IntegrationTargetType.Channel))
                {
                    foreach (var libItem in ch.RelatedTargets.Where(item => item.TargetType == IntegrationTargetType.Reference))
                    {
                        foreach (var i in this.LibraryItems.Where(item => item.CompoundName == libItem.CompoundName).OrderBy(item => item.Transition.Polarity))
                        {
                            mrms.Add(new Tuple<IntegrationTarget, double, double>(i, reg.IntegrationTimeWindow.start, reg.IntegrationTimeWindow.end));
                        }
                    }
                }
            }
            if (mrms.Count() == 0) { return ""; }


            var sortedMrms = new List<Tuple<IntegrationTarget, double, double>>();
            // Sorting by polarity, CE, Q3 and Q1 puts similar transitions next to each other,
            // because grouping below only compares an entry against the current group.
            mrms = mrms.OrderBy(item => item.Item1.Transition.Polarity).ThenBy(item => item.Item1.Transition.CE).ThenBy(item => item.Item1.Transition.Q3).ThenBy(item => item.Item1.Transition.Q1).ThenBy(item => item.Item2).ThenBy(item => item.Item3).ToList();
            // Adds a placeholder tuple after sorting. The loop then gets one more entry past the
            // last real one, and the last real group reaches the flush branch when the placeholder
            // is not similar to it.
            mrms.Add(new Tuple<IntegrationTarget, double, double>(new IntegrationTarget("_", new Transition(0, 0, 0, Polarity.NotDefined), 0, 0, IntegrationTargetType.NotDefined, null, null), 0, 0));
            foreach (var mrm in mrms)
            {
                if (sortedMrms.Count == 0)
                {
                    sortedMrms.Add(mrm);
                    if (!mrm.Equals(mrms.Last())) continue;
                }
                bool inTransition = true;
                foreach (var sm in sortedMrms)
                {
                    // An entry joins the current group only if it is similar to every member, not
                    // just to the first.
                    if (!sm.Item1.Transition.IsSimilarTo(mrm.Item1.Transition, null, true)) inTransition = false;
                }

                //Set Transition
                if (!inTransition || mrm.Equals(sortedMrms.Last()))
                {
                    if (mrm.Equals(sortedMrms.Last())) sortedMrms.Add(mrm);
                    // Sorting by start, then end, lets the sweep below merge overlapping windows
                    // in one pass.
                    sortedMrms = sortedMrms.OrderBy(item => item.Item2).ThenBy(item => item.Item3).ToList();//startでソート
                    List<TimeWindow> timeWindows = new List<TimeWindow>();
                    double start = sortedMrms.First().Item2;
                    double end = sortedMrms.First().Item3;

                    List<string> names = new List<string>();
                    // The centre is the midpoint of the lowest and highest value in the group, not
                    // the mean. Example: Q1 values 300.1, 300.2 and 300.3 give 300.2 whatever
                    // their counts.
                    double q1_center = (sortedMrms.Min(item => item.Item1.Transition.Q1) + sortedMrms.Max(item => item.Item1.Transition.Q1)) / 2;
                    double q3_center = (sortedMrms.Min(item => item.Item1.Transition.Q3) + sortedMrms.Max(item => item.Item1.Transition.Q3)) / 2;
                    double ce_center = (sortedMrms.Min(item => item.Item1.Transition.CE) + sortedMrms.Max(item => item.Item1.Transition.CE)) / 2;

                    var polarity = sortedMrms.First().Item1.Transition.Polarity;
                    foreach (var reg in sortedMrms)
                    {
                        if (!names.Contains(reg.Item1.CompoundName))
                        {
                            names.Add(reg.Item1.CompoundName);
                        }
                        // Merges overlapping windows. Example: (1,3), (2,5), (7,8) become (1,5)
                        // and (7,8), because 5 < 7 opens a new window while (2,5) only extends the
                        // end.
                        if (end < reg.Item2)//Gap検証
                        {
                            timeWindows.Add(new TimeWindow() { start = start, end = end });//保存
                            start = reg.Item2;
                            end = reg.Item3;
                        }
                        if (end < reg.Item3)
                        {
                            end = reg.Item3;
                        }
                    }
                    timeWindows.Add(new TimeWindow() { start = start, end = end });//最後に保存

                    //mrmsにまとめたただ一つのtransitionを書き出す。
                    StringBuilder nameStringList = new StringBuilder();
                    foreach (var n in names)
                    {
                        nameStringList.Append(" ");
                        nameStringList.Append(n);
                    }
                    // Each name is preceded by a space, so removing the first character leaves the
                    // names separated by single spaces. The group is never empty here, so there is
                    // always a first character.
                    string nameString = nameStringList.Remove(0, 1).ToString();

                    foreach (var wnd in timeWindows)
                    {
                        // A negative centre CE produces a transition without CE through
                        // NewTransition.
                        IntegrationTarget output = new IntegrationTarget(nameString, NewTransition(q1_center, q3_center, ce_center, polarity), wnd.start, wnd.end, IntegrationTargetType.NotDefined, this);
                        outputs.Add(output);
                    }
                    sortedMrms.Clear();
                }
                sortedMrms.Add(mrm);

            }
            Polarity currentPolarity = Polarity.NotDefined;
            double currentStart = -1;
            double currentEnd = -1;

            // Sorting by polarity, start and end puts rows that share both polarity and window
            // next to each other, so they can share an event number.
            outputs = outputs.OrderBy(item => item.Transition.Polarity).ThenBy(item => item.IntegrationTimeWindow.start).ThenBy(item => item.IntegrationTimeWindow.end).ToList();
            foreach (var mrm in outputs)
            {
                Dictionary<string, string> row = new Dictionary<string, string>();
                row.Add("Name", mrm.CompoundName);
                // "1" is written for Negative polarity and "0" for anything else.
                if (mrm.TransitionPolarity == "Negative") { row.Add("Polarity", "1"); }
                else { row.Add("Polarity", "0"); }
                row.Add("m/z(1)", mrm.Transition.Q1.ToString());
                row.Add("m/z(2)", mrm.Transition.Q3.ToString());
                // CE is written as stored for Negative polarity and negated for any other. A
                // stored CE of exactly -1 is then overwritten with "0".
                if (mrm.TransitionPolarity == "Negative") { row.Add("Target Collision Energy", mrm.Transition.CE.ToString()); }
                else { row.Add("Target Collision Energy", (mrm.Transition.CE * (-1)).ToString()); }
                if (mrm.Transition.CE == -1) { row["Target Collision Energy"] = "0"; }
                row.Add("Start Time", mrm.IntegrationTimeWindow.start.ToString());
                row.Add("End Time", mrm.IntegrationTimeWindow.end.ToString());
                row.Add("Ret. Time", mrm.IntegrationTimeWindow.center.ToString());
                row.Add("Target Pause Time", "1");
                row.Add("Target Dwell Time", "1");
                row.Add("Type", "3");
                row.Add("Acquisition Mode", "15");

                // A new event starts when polarity or window changes, or once the counter reaches
                // 31. The counter starts at 0 in each event, so an event holds at most 32 rows:
                // the first at 0, then 1 to 31, and the 33rd row opens the next event.
                if (mrm.Transition.Polarity != currentPolarity || mrm.IntegrationTimeWindow.start != currentStart || mrm.IntegrationTimeWindow.end != currentEnd || accModeNum >= 31)
                {
                    eventNum++;
                    accModeNum = 0;
                }
                else
                {
                    accModeNum++;
                }

                currentPolarity = mrm.Transition.Polarity;
                currentStart = mrm.IntegrationTimeWindow.start;
                currentEnd = mrm.IntegrationTimeWindow.end;

                row.Add("Event", eventNum.ToString());
                list.Add(row);
            }
            #endregion


            table.SetData(list);
            return table.ToString();
        }
        /// <summary>
        /// A CE below 0 (no CE, -1) gives a Transition without CE, as the CE constructor would
        /// store 1.
        /// </summary>
        private static Transition NewTransition(double q1, double q3, double ce, Polarity polarity)
        {
            return ce < 0 ? new Transition(q1, q3, polarity) : new Transition(q1, q3, ce, polarity);
        }
        /// <summary>
        /// Builds the same column layout from channels instead of targets. Only channels with
        /// related references and related targets whose highest trace intensity is above 10000 are
        /// kept, ordered by that peak, highest first. Each is merged with its similar channels, and
        /// library items named like their references are added. Events are numbered 1, 2, 3 in
        /// output order.
        /// </summary>
        public string ConfirmationMRMTransitionsOldVersion()
        {
            TsvBuilder table = new TsvBuilder();

            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict.Add("Name", "Name");
            dict.Add("Polarity", "Polarity");
            dict.Add("m/z(1)", "m/z(1)");
            dict.Add("m/z(2)", "m/z(2)");
            dict.Add("Target Collision Energy", "Target Collision Energy");
            dict.Add("Start Time", "Start Time");
            dict.Add("End Time", "End Time");
            dict.Add("Ret. Time", "Ret. Time");
            dict.Add("Target Pause Time", "Target Pause Time");
            dict.Add("Target Dwell Time", "Target Dwell Time");
            dict.Add("Type", "Type");
            dict.Add("Acquisition Mode", "Acquisition Mode");
            dict.Add("Event", "Event");
            table.SetHeader(dict);

            List<IDictionary<string, string>> list = new List<IDictionary<string, string>>();

            //描かれているマックスを持つチャンネルを選ぶ
            List<IntegrationTarget> cs = this.Channels
                .Where(channel => channel.HasRelatedReferences && channel.RelatedTargets?.Count > 0)
                .OrderByDescending(item => item.TargetTraces?.Where(trs => trs.Value?.Count > 0).Max(trs => trs.Value?.Max(x => x.Intensity.Max())))
                .ToList()
                .Where(ch => ch.TargetTraces.Max(trs => trs.Value?.Max(x => x.Intensity.Max())) > 10000)
                .ToList();

            #region Create Transitions
            //Transition重複記述の回避
            List<IntegrationTarget> collections = new List<IntegrationTarget>();
            foreach (IntegrationTarget channel in cs)
            {
                // Similar channels are searched among the kept list and include the channel
                // itself. A group is therefore reached once from each member, and duplicates are
                // filtered out when adding to the collection.
                var similarChannels = cs.Where(c => c.Transition.IsSimilarTo(channel.Transition, null, true));
                string name = string.Join(" ", similarChannels.Select(item => item.RelatedReferencesString));

                double ce = 0;
                if (similarChannels.Count(item => item.Transition.CE > 0) > 0)
                {
                    // CE is the mean of positive CEs only. It stays 0 when no channel has a
                    // positive CE.
                    ce = similarChannels.Where(item => item.Transition.CE > 0).Average(item => item.Transition.CE);
                }
                // Q1 and Q3 are plain means over the group, and polarity comes from the first
                // member.
                Transition transition = new Transition(similarChannels.Average(item => item.Transition.Q1), similarChannels.Average(item => item.Transition.Q3), ce, similarChannels.First().Transition.Polarity);

                // Starts at the earliest trace start, but never before the earliest integration
                // start. The end is handled the same way with the latest end. Example: traces
                // spanning 0–30 with integration windows 5–8 and 6–10 give 5–10.
                double start = similarChannels.Min(ch => ch.TargetTraces.Where(kvp => kvp.Value != null).SelectMany(kvp => kvp.Value).Min(x => x.StartTime));
                if (start < similarChannels.Min(ch => ch.IntegrationTimeWindow.start))
                {
                    start = similarChannels.Min(ch => ch.IntegrationTimeWindow.start);
                }
                double end = similarChannels.Max(ch => ch.TargetTraces.Where(kvp => kvp.Value != null).SelectMany(kvp => kvp.Value).Max(x => x.EndTime));
                if (end > similarChannels.Max(ch => ch.IntegrationTimeWindow.end))
                {
                    end = similarChannels.Max(ch => ch.IntegrationTimeWindow.end);
                }

                IntegrationTarget averagedChannel = new IntegrationTarget(name, transition, start, end, IntegrationTargetType.NotDefined, this);
                // The merged row is added only if no collected row already has a similar
                // transition.
                if (collections.Count(ch => ch.Transition.IsSimilarTo(averagedChannel.Transition, null, true)) == 0)
                {
                    collections.Add(averagedChannel);
                }

                foreach (IntegrationTarget reference in similarChannels.SelectMany(ch => ch.RelatedTargets.Where(x => x.TargetType == IntegrationTargetType.Reference)))
                {
                    // Library items get their own rows with the merged window when no collected
                    // row matches their transition under the stricter comparison.
                    foreach (IntegrationTarget libItem in LibraryItems.Where(lib => lib.CompoundName == reference.CompoundName).Where(lib => collections.Count(ch => ch.Transition.IsSimilarTo(lib.Transition, null, false)) == 0))
                    {
                        Transition tr = NewTransition(libItem.Transition.Q1, libItem.Transition.Q3, libItem.Transition.CE, libItem.Transition.Polarity);
                        collections.Add(new IntegrationTarget(libItem.CompoundName, tr, start, end, IntegrationTargetType.NotDefined, this));
                    }
                }
            }
            #endregion

            for (int i = 0; i < collections.Count; i++)
            {
                IntegrationTarget mrm = collections[i];
                Dictionary<string, string> row = new Dictionary<string, string>();
                row.Add("Name", mrm.CompoundName);
                if (mrm.TransitionPolarity == "Negative") { row.Add("Polarity", "1"); }
                else { row.Add("Polarity", "0"); }
                row.Add("m/z(1)", mrm.Transition.Q1.ToString());
                row.Add("m/z(2)", mrm.Transition.Q3.ToString());
                if (mrm.TransitionPolarity == "Negative") { row.Add("Target Collision Energy", mrm.Transition.CE.ToString()); }
                else { row.Add("Target Collision Energy", (mrm.Transition.CE * (-1)).ToString()); }
                if (mrm.Transition.CE == -1) { row["Target Collision Energy"] = "0"; }
                row.Add("Start Time", mrm.IntegrationTimeWindow.start.ToString());
                row.Add("End Time", mrm.IntegrationTimeWindow.end.ToString());
                row.Add("Ret. Time", mrm.IntegrationTimeWindow.center.ToString());
                row.Add("Target Pause Time", "1");
                row.Add("Target Dwell Time", "1");
                row.Add("Type", "3");
                row.Add("Acquisition Mode", "15");
                row.Add("Event", (i + 1).ToString());
                list.Add(row);
            }

            table.SetData(list);
            return table.ToString();
        }

        /// <summary>
        /// Aligns retention times on the selected channel. Every target's window is first mapped to
        /// each file's uncorrected time, before any anchor changes. In each file, the highest peak
        /// near the channel's integration centre becomes an anchor, and all anchors are then
        /// refined toward their mean peak time. Each target's stored windows are mapped back
        /// through the updated anchors and averaged across files. If the channel has no traces, or
        /// no peak is found, the method returns before changing any target.
        /// </summary>
        public void _FindPeakAndAddAnchor()
        {
            Dictionary<IntegrationTarget, Dictionary<DataFile, TimeWindow>> timeWindows = new Dictionary<IntegrationTarget, Dictionary<DataFile, TimeWindow>>();
            foreach (var t in this.Targets)
            {
                Dictionary<DataFile, TimeWindow> completeDict = new Dictionary<DataFile, TimeWindow>();
                foreach (var d in this.dataFiles)
                {
                    //ターゲットRTを修正前のRTから修正後のRTまでもどしてくる。そのあとでanchorpointごとにピークを取り直す。
                    TimeWindow window = new TimeWindow();
                    window.start = Points.Lerp(t.IntegrationTimeWindow.start, d.RetentionTimeAnchorPoints_Inverted, true);
                    window.end = Points.Lerp(t.IntegrationTimeWindow.end, d.RetentionTimeAnchorPoints_Inverted, true);
                    completeDict[d] = window;
                }
                timeWindows[t] = completeDict;
            }

            // The centre of the selected channel's aligned integration window is the reference
            // time looked for in every file.
            var rtRp = this.selectedChannel.IntegrationTimeWindow.center;//align中点
            Dictionary<DataFile, double> anchorPointTimeDict = new Dictionary<DataFile, double>();
            var trcs = this.selectedChannel.TargetTraces.Where(item => item.Value != null).ToDictionary(x => x.Key, x => x.Value);
            if (trcs.Count() == 0) { return; }

            foreach (var dc in trcs)//datafile毎に
            {
                var df = dc.Key;
                var tr = dc.Value;
                var origRt = Points.Lerp(rtRp, df.RetentionTimeAnchorPoints_Inverted, true);//align中点を修正前に戻す
                var maxHigh = new KeyValuePair<double, double>();

                foreach (var tr1 in tr)
                {
                    // The search width is the smaller of the integration window width and this
                    // trace's time span. One tenth of it is passed as the next search parameter.
                    var howWide = this.selectedChannel.IntegrationTimeWindow.width < tr1.EndTime - tr1.StartTime ? this.selectedChannel.IntegrationTimeWindow.width : tr1.EndTime - tr1.StartTime;
                    var peakIndex = TraceData.FindIndexOfHighestPeak(tr1.Time, tr1.Intensity, origRt, howWide, howWide / 10, 0);
                    // A peak replaces the current best only if it is strictly higher. The best
                    // starts at zero intensity, so peaks with intensity of zero or below are never
                    // taken.
                    if (peakIndex >= 0 && maxHigh.Value < tr1.Intensity[peakIndex])
                    {
                        maxHigh = new KeyValuePair<double, double>(tr1.Time[peakIndex], tr1.Intensity[peakIndex]);//検出されるピーク。参照時刻Timeと高さIntensity。ほかのdatafileのを上回っていたらこれに置き換わる。
                    }
                }

                // A best peak still at (0, 0) means no usable peak in this file, so the file gets
                // no anchor and is left out of the mean.
                if (!(maxHigh.Key == 0 && maxHigh.Value == 0))
                {
                    df.AddRetentionTimeAnchor(this.selectedChannel, maxHigh.Key, 0);//anchorPointとして、主チャンネルのピーク移動先を取り込む。
                    anchorPointTimeDict.Add(df, maxHigh.Key);
                }

            }

            if (anchorPointTimeDict.Count() == 0) { return; }
            // Example: peaks found at 5.0, 5.2 and 5.4 give a common time of 5.2, toward which
            // each file's anchor is refined.
            var rt = anchorPointTimeDict.Values.Average();

            foreach (var drt in anchorPointTimeDict)//補正時刻全体の平均のピークにRT補正後ピークを集約。
            {
                var df = drt.Key;
                var anchorTime = drt.Value;
                df.RefineRetentionTimeAnchor(anchorTime, rt);
            }

            foreach (var target in this.Targets)
            {
                // Uses the uncorrected windows stored before the anchors changed. Every data file
                // takes part in the average, including files that gave no anchor.
                var newTwDict = timeWindows[target];
                var newStarts = new List<double>();
                var newEnds = new List<double>();
                foreach (var df in dataFiles)
                {
                    var window = newTwDict[df];
                    newStarts.Add(Points.Lerp(window.start, df.RetentionTimeAnchorPoints, true));
                    newEnds.Add(Points.Lerp(window.end, df.RetentionTimeAnchorPoints, true));
                }
                var starts = newStarts.Average();
                var ends = newEnds.Average();

                target.IntegrationTimeWindow.start = starts;
                target.IntegrationTimeWindow.end = ends;
            }
        }


        #region Preprocess

        public void SetRetentionTimeAnchor(RetentionTimeAnchorPoint anchorPoint)
        {
            // Applies the anchor to the first data file whose GUID matches its owner and to the
            // first channel with an equal transition. Nothing happens if either is missing.
            var datafiles = DataFiles.Where(item => item.GUID == anchorPoint.OwnerID).ToList();
            if (datafiles.Count > 0)
            {
                var channels = Channels.Where(item => item.Transition.Equals(anchorPoint.Channel.Transition)).ToList();
                if (channels.Count > 0)
                {
                    datafiles.First().AddRetentionTimeAnchor(channels.First(), anchorPoint.OriginalTime, anchorPoint.CorrectedTime);
                }
            }
        }

        public DataFile GetAveragedDataFile()
        {
            // Builds a new file holding one averaged trace per channel, owned by that file. It is
            // not added to DataFiles.
            DataFile averaged = new DataFile();
            List<SingleTrace> avePeaks = new List<SingleTrace>();
            foreach (var peak in Channels)
            {
                SingleTrace avePeak = peak.GetAveravedChrom();
                avePeak.SetOwner(averaged);
                avePeaks.Add(avePeak);
            }
            averaged.SetTraces(avePeaks);
            averaged.FileName = "Averaged";
            averaged.SampleName = "Averaged";
            return averaged;
        }
        /// <summary>
        /// Differentiates step by step: step i differentiates the previous step's result once, so
        /// with degree 2 the list holds the first and second derivatives, named with "_Dif(1)" and
        /// "_Dif(2)" after the input file's names. A degree of 0 or less returns an empty list.
        /// </summary>
        public List<DataFile> GetDifferentiatedDataFile(DataFile inputDataFile, int degree)
        {
            List<DataFile> difs = new List<DataFile>();
            var inputDF = inputDataFile;
            for (int i = 0; i < degree; i++)
            {
                DataFile difDF = new DataFile();
                List<SingleTrace> difPeaks = new List<SingleTrace>();
                foreach (var inPeak in inputDF.Traces)
                {
                    SingleTrace dfPeak = IntegrationTarget.GetDifferentiatedChrom(inPeak, 1);
                    dfPeak.SetOwner(difDF);
                    difPeaks.Add(dfPeak);
                }
                difDF.SetTraces(difPeaks);
                difDF.FileName = inputDataFile.FileName + "_Dif(" + (i + 1).ToString() + ")";
                difDF.SampleName = inputDataFile.SampleName + "_Dif(" + (i + 1).ToString() + ")";
                difs.Add(difDF);

                inputDF = difDF;
            }
            return difs;
        }

        /// <summary>
        /// Returns how many of the trace's proposed targets were actually added. Duplicates and
        /// non-Target types are not counted.
        /// </summary>
        public int FindFeaturesAndAddTargets(SingleTrace trace)
        {
            int cnt = 0;
            var newTargets = trace.FindTargetableRegions(this);
            if (newTargets != null)
            {
                var added = AddTargets(newTargets);
                if (added != null) cnt += added.Count();
            }
            return cnt;
        }

        /// <summary>
        /// For each channel, its regions above the threshold in all files are pooled and passed to
        /// Ranges.FillGap with the gap and minimum width. Each resulting range becomes a target
        /// with the channel's transition. Example: references "X" and range 1.5–2.25 give the name
        /// "X(1.5-2.25)". AddTarget is used directly, so no Targets event is raised.
        /// </summary>
        public void AddTargetsAboveIntensityThreshold(double threshold, double widthfactor, double gap, double minwidth)
        {

            foreach (IntegrationTarget channel in this.Channels)
            { 
                foreach (KeyValuePair<double, double> result in Ranges.FillGap(channel.FindRegionsAboveIntensityThreshold(threshold, widthfactor).SelectMany(item=>item.Value), gap, minwidth))
                {
                    double start = result.Key;
                    double end = result.Value;
                    String name = channel.RelatedReferencesString + "(" + start.ToString() + "-" + end.ToString() + ")";
                    Transition transition = NewTransition(channel.Transition.Q1, channel.Transition.Q3, channel.Transition.CE, channel.Transition.Polarity);
                    IntegrationTarget target = new IntegrationTarget(name, transition, start, end, IntegrationTargetType.Target, this);
                    AddTarget(target);
                }
            }
        }

        #endregion

        /// <summary>
        /// DataFile Type(Blank, QC, Sample...) のセッター
        /// Target Traceを更新
        /// levelが変わったりするときに呼ばれる。
        /// </summary>
        /// <param name="df"></param>
        /// <param name="datafiletype"></param>
        /// <param name="level"></param>
        public void SetDataFileType(DataFile df, DataFileType datafiletype, double level = -1)
        {
            // The level is applied only together with a type change. A new level for a file that
            // already has this type is ignored here.
            if (df.DataFileType != datafiletype)
            {
                df.DataFileType = datafiletype;
                df.Level = level;
                foreach (var target in Targets)
                {
                    target.UpdateClibrationCurve();
                }
            }
        }

        /// <summary>
        /// AddTarget attaches this handler to added targets. Clearing a target's internal-standard
        /// flag removes it as the normalizer of every target that uses it, before the
        /// InternalStandards list is signalled. A compound name change raises Targets only for
        /// Target-typed senders.
        /// </summary>
        public void IntegrationTarget_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IntegrationTarget.IsInternalStandard):
                    IntegrationTarget changedTarget = sender as IntegrationTarget;
                    if (changedTarget != null && !changedTarget.IsInternalStandard)
                    {
                        this.RemoveNormalizedByTarget(changedTarget);
                    }
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InternalStandards)));
                    break;
                case nameof(IntegrationTarget.CompoundName):
                    switch ((sender as IntegrationTarget).TargetType)
                    {
                        case IntegrationTargetType.Channel:
                            break;
                        case IntegrationTargetType.Reference:
                            break;
                        case IntegrationTargetType.Target:
                            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Targets)));
                            break;
                        case IntegrationTargetType.NotDefined:
                            break;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Clears the normalizer of every target whose normalizer equals the given one; targets
        /// with no normalizer are skipped.
        /// </summary>
        public void RemoveNormalizedByTarget(IntegrationTarget istdTarget)
        {
            foreach (IntegrationTarget target in Targets)
            {
                if (target.NormalizedByTarget != null)
                {
                    if (target.NormalizedByTarget.Equals(istdTarget))
                    {
                        target.NormalizedByTarget = null;
                    }
                }
            }
        }

        public void SetNormalizedByTarget(IntegrationTarget target, IntegrationTarget istdTarget)
        {
            target.SetNormalizedByTarget(istdTarget);
        }
    }
}
