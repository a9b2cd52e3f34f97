/*
 * Models a property chosen from a list of string pairs, where Item2 of the selected pair is the
 * stored Value. Setting SelectedValue rewrites Value, while ApplyValueInSubclasses and SetOptions
 * map Value back to a pair from Options. SetOptions replaces the options in place and keeps the
 * current choice when its value is still offered.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using System.Collections.Generic;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Windows.Models
{
    public class SelectPropertyModel : PropertyModel
    {
        private Tuple<String, String> _selectedValue;

        public SelectPropertyModel(String name, String displayName, String description, String groupName, String styleName, List<AttributeConditionMetadata> attributeConditionMetadataList, List<PropertyModel> subPropertyModelList, bool isStaticCollection, IEnumerable<Tuple<String, String>> options, int dependencyIndex = 0, String value = null)
                                 : base(name, displayName, description, groupName, styleName, attributeConditionMetadataList, subPropertyModelList, dependencyIndex, value)
        {
            IsStaticCollection = isStaticCollection;
            // Options is always an ObservableCollection, which SetOptions relies on when it casts
            // and refills it.
            Options = options != null ? new ObservableCollection<Tuple<String, String>>(options) : new ObservableCollection<Tuple<String, String>>();
            // A value with no matching option leaves SelectedValue null while Value keeps the
            // given text.
            if (!string.IsNullOrEmpty(value))
                SelectedValue = Options.FirstOrDefault((Tuple<string, string> x) => string.Equals( x.Item2, value));
        }
        
        public Tuple<String, String> SelectedValue {
            get { return _selectedValue; }
            set
            {
                // Tuples are compared by reference here, so a different instance with equal
                // content still counts as a change. A null selection stores an empty Value.
                if (_selectedValue != value)
                {
                    _selectedValue = value;
                    this.Value = (_selectedValue != null)
                        ? _selectedValue.Item2
                        : String.Empty;

                    OnPropertyChanged(nameof(SelectedValue));
                }
            }
        }

        public IEnumerable<Tuple<String, String>> Options { get; }

        public bool IsStaticCollection { get; }

        public void SetOptions(IEnumerable<Tuple<String, String>> items)
        {
            // The match is looked up before the collection is cleared. If it is null,
            // ApplyValueInSubclasses repeats the same search over the new options and assigns
            // null. Example: with Value "x" and new options lacking "x", Value becomes empty.
            Tuple<String, String> newSelectedValue = GetNewSelectedValue(items);

            ObservableCollection<Tuple<String, String>> observableCollection = Options as ObservableCollection<Tuple<String, String>>;
            observableCollection.Clear();
            foreach( Tuple<String,String> item in items)
            {
                observableCollection.Add(item);
            }
            if (newSelectedValue != null)
                SelectedValue = newSelectedValue;
            else 
                ApplyValueInSubclasses();
        }


        public override void ApplyValueInSubclasses()
        {
            // Value is matched against Item2; with no match, SelectedValue becomes null and Value
            // becomes empty.
            if (Options != null)
                SelectedValue = Options.FirstOrDefault(op => op.Item2 == Value);
        }

        /// <summary>
        /// This matches Value against Item2 of the new options, as every other lookup does.
        /// </summary>
        private Tuple<String, String> GetNewSelectedValue(IEnumerable<Tuple<String, String>> newOptions)
        {
            Tuple<String, String> result = null;
            if (!String.IsNullOrEmpty(Value))
                result = newOptions.FirstOrDefault(op => op.Item2 == Value);
            return result;
        }

    }
}
