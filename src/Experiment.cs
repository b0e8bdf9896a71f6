/*
 * Keeps an analysis's named experimental groups and the data files assigned to each. The add
 * methods keep group names and group members free of duplicates and return false when nothing was
 * added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Traces
{
    public class Experiment
    {
        public List<ExperimentalGroup> Groups;

        public Experiment()
        {
            Groups = new List<ExperimentalGroup>();
        }

        public void Clear()
        {
            Groups.Clear();
        }

        /// <summary>
        /// Names are compared with ordinal ==, so names that differ only in case count as distinct
        /// groups.
        /// </summary>
        public bool AddGroup(string groupname)
        {
            foreach (var group in Groups)
                if (group.Name == groupname)
                    return false;

            Groups.Add(new ExperimentalGroup(groupname));
            return true;
        }

        /// <summary>
        /// ExperimentalGroup does not override equality, so only the same instance is found and
        /// removed, not a group with the same name.
        /// </summary>
        public bool RemoveGroup(ExperimentalGroup group)
        {
            if (Groups.Contains(group))
            {
                Groups.Remove(group);
                return true;
            }
            return false;
        }
    }

    public class ExperimentalGroup
    {
        public string Name { get; set; }
        private List<DataFile> _dataFiles;

        /// <summary>
        /// Returns the list itself, so adding through it bypasses the duplicate check in
        /// AddDataFile.
        /// </summary>
        public List<DataFile> DataFiles
        {
            get { return this._dataFiles; }
        }

        public ExperimentalGroup(string groupname)
        {
            Name = groupname;
            _dataFiles = new List<DataFile>();
        }

        public bool AddDataFile(DataFile df)
        {
            if (!_dataFiles.Contains(df))
            {
                _dataFiles.Add(df);
                return true;
            }
            return false;
        }

        public bool RemoveDataFile(DataFile df)
        {
            if (_dataFiles.Contains(df))
            {
                _dataFiles.Remove(df);
                return true;
            }
            return false;
        }

    }
}
