using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using log4net;
using Unity;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Utilities;
using LormeNix.Common.Windows.Models;

namespace LormeNix.Common.Windows.Select
{
    [DebuggerDisplay("{_name}({_isChecked})")]
    public class HierarchicalTableVm : ViewModelBase
    {
        private ItemsChangeObservableCollection<HierarchicalTableFieldVm> _fields;
        private HierarchicalTableVm _parent;
        private string _name;
        private ObservableCollection<HierarchicalTableVm> _nestedTables = new ObservableCollection<HierarchicalTableVm>();
        private bool? _isChecked = false;

        public HierarchicalTableVm()
        {
            Fields = new ItemsChangeObservableCollection<HierarchicalTableFieldVm>();
        }

        public HierarchicalTableFieldVm PkFieldVm { get; set; }

        public HierarchicalTableFieldVm FkFieldVm { get; set; }

        public bool HasSelectedFields { get { return Fields.Any(f => f.IsChecked); } }

        public bool HasSelectedDataFields { get { return DataFields.Any(f => f.IsChecked); } }

        private void FieldsOnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var fieldVm = (HierarchicalTableFieldVm) sender;

            // Just update the check state if the check was done programatically
            if (!fieldVm.LastCheckedChangeFromUser)
            {
                UpdateCheckStateUp();
                return;
            }

            // An optimization to not check all tables if user just checked a data field, but not all
            // this could not take effect when more that 1 data field is selected
            int selectedDataFieldCount = DataFields.Count(f => f.IsChecked);
            // With more than one and fewer than Count-1 data fields checked, for example 3 of 6,
            // one more tick leaves the data/key picture unchanged, so key handling and the state
            // update are skipped. Keys are not counted, as AutoCheckKeys ticks them itself.
            if (selectedDataFieldCount > 1 && selectedDataFieldCount + 1 < DataFields.Count())
            {
                RaiseOnChanged();
                return;
            }

            _onFieldChangedEntrancyCounter++;

            AutoCheckKeys();
            UpdateCheckStateUp();

            _onFieldChangedEntrancyCounter--;

            if (_onFieldChangedEntrancyCounter == 0)
            {
                RaiseOnChanged();
            }
        }

        private void UpdateCheckStateUp()
        {
            // A table is checked when all data fields are ticked and every child is checked or
            // partial. With any tick below it, it is partial (null); otherwise it is unchecked.
            // Keys are ignored. The silent setter keeps this from cascading back down.
            if (DataFields.All(f => f.IsChecked) && NestedTables.All(t => t.IsChecked == true || t.IsChecked == null))
            {
                IsCheckedSilent = true;
            }
            else if (DataFields.Any(f => f.IsChecked) || NestedTables.Any(t => t.IsChecked == true || t.IsChecked == null))
            {
                IsCheckedSilent = null;
            }
            else
            {
                IsCheckedSilent = false;
            }

            // Each parent is recomputed on the way to the root, so one leaf change reaches every
            // ancestor.
            if (Parent != null)
            {
                Parent.UpdateCheckStateUp();
            }
        }

        #region Changed event

        public event EventHandler Changed;

        protected virtual void RaiseOnChanged()
        {
            var handler = Changed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Properties

        public ObservableCollection<HierarchicalTableVm> NestedTables
        {
            get { return _nestedTables; }
            set
            {
                // The setter copies the given items into a new collection, so later changes to the
                // passed collection are not seen.
                _nestedTables = new ObservableCollection<HierarchicalTableVm>(value);
                OnPropertyChanged("NestedTables");
            }
        }

        public ObservableCollection<HierarchicalTableFieldVm> Fields
        {
            get { return _fields; }
            set
            {
                if (value is ItemsChangeObservableCollection<HierarchicalTableFieldVm>)
                {
                    _fields = (ItemsChangeObservableCollection<HierarchicalTableFieldVm>)value;
                }
                else
                {
                    _fields = new ItemsChangeObservableCollection<HierarchicalTableFieldVm>();
                    _fields.AddRange(value);
                }

                // The handler is attached to each collection assigned, so passing the same
                // instance twice subscribes it twice.
                _fields.ItemPropertyChanged += FieldsOnItemPropertyChanged;
                OnPropertyChanged("Fields");
            }
        }

        public IEnumerable<HierarchicalTableFieldVm> DataFields { get { return Fields.Where(f => !f.IsKey); } }

        public HierarchicalTableVm Parent
        {
            get
            {
                return _parent;
            }
            set
            {
                _parent = value;
            }
        }

        public bool? IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                if (_isChecked != value)
                {
                    // Setting IsChecked cascades to children through their IsChecked setters, and
                    // the counter makes only the outermost set raise Changed.
                    _onTableChangedEntrancyCounter++;

                    _isChecked = value;
                    SetNestedItemsStates();
                    OnPropertyChanged("IsChecked");

                    _onTableChangedEntrancyCounter--;

                    if (_onTableChangedEntrancyCounter == 0)
                    {
                        RaiseOnChanged();
                    }
                }
            }
        }

        public bool? IsCheckedSilent
        {
            get
            {
                return _isChecked;
            }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged("IsChecked");
                }
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public HierarchicalTableInfo Metadata { get; set; }

        #endregion

        private void SetNestedItemsStates()
        {
            // An indeterminate (null) state set from outside leaves fields and children as they
            // are.
            if (IsChecked != null)
            {
                bool isTableChecked = IsChecked.Value;

                // Fields are set silently so their handlers only refresh upward state; keys are
                // then re-derived once before recursing into children.
                Fields.ForEach(f => f.IsCheckedSilent = isTableChecked);
                AutoCheckKeys();
                NestedTables.ForEach(t => t.IsChecked = isTableChecked);
            }
        }

        /// <summary>
        /// These counters and the flag are static, so they are shared by every table in every tree,
        /// and nested calls from any table suppress Changed until the outermost call unwinds.
        /// </summary>
        private static int _onFieldChangedEntrancyCounter = 0;
        private static int _onTableChangedEntrancyCounter = 0;
        private static bool _autoCheckKeysExecuting = false;

        public void AutoCheckKeys()
        {
            // AutoCheckKeys sets key fields silently, which fires FieldsOnItemPropertyChanged and
            // can lead back here; this flag stops that re-entry.
            if (_autoCheckKeysExecuting)
            {
                return;
            }
            _autoCheckKeysExecuting = true;

            #region Deselect unneeded key fields
            // The logic implemented here is the following:
            // Consider a tables hierarchy containing two tables at the third level which have key fields checked (First requirement is that we should have at least two such tables).
            // Those two tables may originate from different two tables from first level or from different tables 
            // at any sub level in the hierarchy, so tree walking is required.
            // When we want to select appropriate fields to use them in join construction we should find all key fields 
            // in the way from those two tables (or more) to the closest common parent table. We denote this table as E.
            // For example if Table C contains key FK_B_A and Table F contains key FK_E_D, then we should construct Join like so:
            // from Table A through Table B, Table C, Table E to Table D and Table F, so all 5 keys will be involved in the join conditions:
            // For this requirement to work and properly handle this case a tree walk is performed for the subset of the hierarchy 
            // containing those two tables and we select the needed hierarchy of tables and associated keys as 'Joining path'.
            // Then we check(deactivate actually) additional key fields, that were not on the path to table E, in case they are already checked.
            // This can take effect for the example when Table F contains multiple keys, but only one of them is on the joining path of the selected hierarchy.

            // First, find the root table
            var rootTable = this;
            while (rootTable.Parent != null)
            {
                rootTable = rootTable.Parent;
            }

            // Create list of all tables in the hierarchy
            var allTables = rootTable.Expand(t => t.NestedTables).ToList();

            // Select only tables containing selected fields
            var allTablesWithSelectedFields = allTables.Where(t => t.HasSelectedDataFields).ToList();

            var addedImplicitKeys = new HashSet<HierarchicalTableFieldVm>();
            // If more than one table contains selected fields, do the needed magic
            if (allTablesWithSelectedFields.Count() > 1)
            {
                HierarchicalTableVm keyRootTable = null;

                // Define recursive lambda to walk the hierarchy and find the common parent table
                Func<HierarchicalTableVm, bool> hasCheckedTables = null;
                // Returns whether t or anything below it has checked data fields. A table becomes
                // keyRootTable when it has its own checked data fields or two or more checked
                // branches meet at it. Children are visited first, so the last such table assigned
                // is the highest one.
                hasCheckedTables = t =>
                {
                    var nestedChecked = t.NestedTables.Select(hasCheckedTables).Count(v => v);

                    // If this table has fields selected or more than one table under it contain checked fields
                    // then this is the root key table
                    if (t.HasSelectedDataFields || nestedChecked > 1)
                    {
                        keyRootTable = t;
                    }

                    return t.HasSelectedDataFields || nestedChecked > 0;
                };

                // Walk the hierarchy
                hasCheckedTables(rootTable);

                // Now we need to find all tables containing selected fields and go back in hierarchy up to the root 
                // so for each one of those selected tables join is constructed on the way back to the root
                // and for keys on this way back, they are checked as well
                foreach (var tableVm in allTablesWithSelectedFields)
                {
                    var curTable = tableVm;
                    // while we are not on the common parent table, perform checking of fk and pk fields for table and parent table
                    while (curTable != keyRootTable)
                    {
                        curTable.FkFieldVm.IsCheckedSilent = true;
                        addedImplicitKeys.Add(curTable.FkFieldVm);
                        // Set current table to its parent
                        curTable = curTable.Parent;
                        curTable.PkFieldVm.IsCheckedSilent = true;
                        addedImplicitKeys.Add(curTable.PkFieldVm);
                    }
                }
            }

            // Then deselect additional keys
            var fieldsToDeselect = allTables.SelectMany(t => t.Fields.Where(f => f.IsKey && f.IsChecked))
                .Except(addedImplicitKeys);
            foreach (var field in fieldsToDeselect)
            {
                field.IsCheckedSilent = false;
            }
            #endregion

            _autoCheckKeysExecuting = false;
        }
   }

    [DebuggerDisplay("{Name}({IsChecked})")]
    public class HierarchicalTableFieldVm : ViewModelBase
    {
        private bool _isChecked;
        private object _isEnabled;
        private string _name;

        public HierarchicalTableFieldVm()
        {
            _isEnabled = true;
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                // This code is needed in order to make the underscore visible in data table grid. Otherwise '_' is used as an 
                // accelerator indicator and then only f (not _f) is visible in the grid
            }
        }

        public string DisplayName
        {
            // Doubled underscores show as literal '_' rather than as access-key markers; for
            // example "a_b" becomes "a__b".
            get { return _name.Replace("_", "__"); } // see comment in Name property
        }

        public FieldInfo FieldMetadata { get; set; }

        public HierarchicalTableVm Parent { get; set; }

        public bool IsPk { get; set; }

        public bool IsFk { get; set; }

        public bool IsKey { get { return IsFk || IsPk; } }

        public bool LastCheckedChangeFromUser { get; private set; }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                // A user-facing set marks the change as from the user, which turns on key
                // recalculation in the owning table; IsCheckedSilent clears that mark.
                LastCheckedChangeFromUser = true;
                OnPropertyChanged("IsChecked");
            }
        }

        public bool IsCheckedSilent
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                LastCheckedChangeFromUser = false;
                OnPropertyChanged("IsChecked");
            }
        }

        public object IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                _isEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }
    }
}
