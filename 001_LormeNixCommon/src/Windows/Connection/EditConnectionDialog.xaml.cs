/*
 * Code-behind for a connection-editing dialog that binds encrypted property fields after its
 * property grid lays out, and fills connection fields from one properties file dropped onto the
 * window. On load it hands itself to its view model and subscribes to the model's register and
 * unregister events, which re-arm or remove the encrypted-field binding. A dropped file goes
 * through a nested parser: its extension is checked, its lines are split into name and value
 * lists, and each name is matched against the view model's properties and written according to the
 * model's class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LormeNix.Common.Utilities;
using LormeNix.Common.Windows.Models;

namespace LormeNix.Common.Windows.Connection
{
    /// <summary>
    /// Interaction logic for EditConnectionDialog.xaml
    /// </summary>
    public partial class EditConnectionDialog
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public EditConnectionDialog()
        {
            InitializeComponent();
            // The Loaded handler detaches itself on its first run, so the view-model wiring
            // happens only once even if the window loads again.
            Loaded += this.EditConnectionDialog_Loaded;
            this.AllowDrop = true;
        }

        private void EditConnectionDialog_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= this.EditConnectionDialog_Loaded;
            // If the DataContext is not a ConnectionDialogViewModel, no events are wired and
            // encrypted fields are never bound.
            if (DataContext is ConnectionDialogViewModel vm)
            {
                vm.CurrentWindow = this;
                vm.OnRegisterSelectPropertiesChange += this.vm_OnRegisterSelectPropertiesChange;
                vm.OnUnregisterSelectPropertiesChange += this.vm_OnUnregisterSelectPropertiesChange;

                // Binding waits for the grid's next layout pass, when its generated property
                // controls exist; the handler removes itself after one call.
                this.propertyContainerGrid.LayoutUpdated += this.propertyContainerGrid_LayoutUpdated;
            }
        }

        private void vm_OnRegisterSelectPropertiesChange(object sender, EventArgs e)
        {
            // Re-arms the one-shot layout hook, so encrypted fields are bound again after the view
            // model signals a change to its select properties.
            this.propertyContainerGrid.LayoutUpdated += this.propertyContainerGrid_LayoutUpdated;
        }

        void propertyContainerGrid_LayoutUpdated(object sender, EventArgs e)
        {           
            this.propertyContainerGrid.LayoutUpdated -= this.propertyContainerGrid_LayoutUpdated;
            EncryptedPropertyBindingHelper.BindEncryptedProperties(this);
            
        }

        private void vm_OnUnregisterSelectPropertiesChange(object sender, EventArgs e)
        {
            // Undoes the binding made by the layout handler.
            EncryptedPropertyBindingHelper.UnBindEncryptedProperties(this);
        }

        protected override void OnDrop(DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop, false))
                {
                    var droppedItems = e.Data.GetData(DataFormats.FileDrop);
                    if (droppedItems != null)
                    {

                        if (droppedItems is string[] filePaths)
                        {
                            // Dropping more than one file does nothing; a single path is used only
                            // if that file exists on disk.
                            if (filePaths.Count() > 1)
                                return;
                            var firstfile = filePaths[0];
                            if (System.IO.File.Exists(firstfile))
                            {
                                this.SetProperties(firstfile, this.DataContext as ConnectionDialogViewModel);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The properties applied before the failure stay set; the user is told why the
                // rest were not.
                MessageBox.Show(ex.GetBaseException().Message, "Error");
            }
        }
        private void SetProperties(string filePath, ConnectionDialogViewModel connectionDialogViewModel)
        {
            if (connectionDialogViewModel == null)
                return;
            // These steps must run in this order: GetArguments walks the lines that ReadFile
            // stores, and SetPropValues reads the map that GetArguments fills. A file with any
            // other extension is ignored without a message.
            var configFile = new ConnectionPropConfigFile();
            if (!configFile.IsFileSupported(filePath)) return;
            configFile.ReadFile(filePath);
            configFile.GetArguments();
            configFile.SetPropValues(connectionDialogViewModel);
        }

        private class ConnectionPropConfigFile
        {
            /// <summary>
            /// Maps each decoded property name to every value seen for it, in file order; a
            /// repeated name appends to its list rather than replacing it.
            /// </summary>
            private Dictionary<string, List<string>> propertiesValues=new Dictionary<string, List<string>>();
            public bool IsFileSupported(string filename)
            {
                // Only the extension is compared, ignoring case; the content is not inspected.
                return @".qlikconnectionproperties".Equals(Path.GetExtension(filename), StringComparison.InvariantCultureIgnoreCase);
            }

            public void ReadFile(string filename)
            {
                this.lines = File.ReadAllLines(filename);
            }

            private string[] lines;

            public void GetArguments()
            {
                foreach (var line in this.lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    // Lines take the form name=value, and empty pieces are dropped. So "a=" or
                    // "=b" leave one piece and are skipped, and for "a=b=c" only a and b are used.
                    var property = line.Split(new[] { '=' },StringSplitOptions.RemoveEmptyEntries);
                    if (property.Length < 2)
                        continue;
                    var name=ConnectionStringParser.Decode(property[0]);
                    var value = ConnectionStringParser.Decode(property[1]);
                    if (!this.propertiesValues.ContainsKey(name))
                        this.propertiesValues[name] = new List<string>();
                    var valueList = this.propertiesValues[name];
                    valueList.Add(value);
                }
            }
            public  void SetPropValues(ConnectionDialogViewModel connectionDialogViewModel)
            {
                foreach (var property in this.propertiesValues)
                {
                    // GetConnectionProperties is enumerated afresh for each name. The null test
                    // matches the sentinel pair yielded last, so an unmatched name ends up as
                    // Unknown with a null model rather than as a default pair.
                    var prop = GetConnectionProperties(connectionDialogViewModel).FirstOrDefault(pm => pm.Value == null || pm.Value.Name == property.Key);
                    // The case comes from the model's runtime class name. Exact matches get a
                    // dedicated setter, and classes named like no enum member arrive as Unknown
                    // and get the plain string setter.
                    switch (prop.Key)
                    {
                        case PropertyModelType.KeyValuePairPropertyModel:
                            SetKVPairPropertyValue(property.Value, (KeyValuePairPropertyModel) prop.Value);
                            break;
                        case PropertyModelType.BooleanPropertyModel:
                            SetBooleanPropertyValue(property.Value, (BooleanPropertyModel)prop.Value);
                            break;
                        case PropertyModelType.RadioPropertyModel:
                            SetRadioPropertyValue(property.Value, (RadioPropertyModel)prop.Value);
                            break;
                        case PropertyModelType.Unknown:
                            // Only the sentinel carries a null model; continue moves on to the
                            // next name without setting anything.
                            if (prop.Value == null) continue;
                            SetPropertyValue(property.Value, prop.Value);
                            break;
                        default:
                            SetPropertyValue(property.Value, prop.Value);
                            break;
                    }
                    
                }
            }

            /// Enumerates a Connection model to reveal the property list
            /// It is using a check of model type in order to get inside items in radio options
            private IEnumerable<KeyValuePair<PropertyModelType, PropertyModel>> GetConnectionProperties(ConnectionDialogViewModel model)
            {

                // Top-level properties are yielded before nested ones, so a top-level name hides a
                // same-named property inside a radio option.
                foreach (var item in model.ConnectionProperties)
                {
                    yield return CreatePropertyModelPair(item);
                }

                foreach (var item in model.ConnectionProperties)
                {
                    if (item is RadioPropertyModel radio)
                        foreach (var secondary in radio.Options.SelectMany(radioPropertyOptions => radioPropertyOptions.Properties))
                            yield return CreatePropertyModelPair(secondary);

                }
                // A trailing sentinel that ensures the name lookup always finds a pair.
                yield return CreatePropertyModelPair(null);
            }


            private enum PropertyModelType
            {
                PropertyModel,
                KeyValuePairPropertyModel,
                BooleanPropertyModel,
                RadioPropertyModel,
                Unknown
            };

            /// <summary>
            /// Creates pair of PropertyModelType and wrapped type
            /// </summary>
            private static KeyValuePair<PropertyModelType, PropertyModel> CreatePropertyModelPair(PropertyModel propertyModel)
            {
                if (propertyModel == null)
                    return new KeyValuePair<PropertyModelType, PropertyModel>(PropertyModelType.Unknown, null);
                var typeName = propertyModel.GetType().Name;
                // Parses the class name as an enum member, ignoring case. For example,
                // BooleanPropertyModel maps to its own member, while StringPropertyModel matches
                // none and becomes Unknown.
                if (!Enum.TryParse<PropertyModelType>(typeName, true, out var type))
                    type = PropertyModelType.Unknown;

                return new KeyValuePair<PropertyModelType, PropertyModel>(type, propertyModel);
            }

            private void SetPropertyValue(IEnumerable<string> propertyValue, PropertyModel prop)
            {
                // Scalar properties take the last value when a name repeats in the file.
                prop.Value = propertyValue.Last();
            }

            private void SetRadioPropertyValue(IEnumerable<string> propertyValue, RadioPropertyModel prop)
            {
               
                var val = propertyValue.Last();
                // First tries to match the text to an option key, using an ordinal comparison.
                var selectedOption = prop.Options.FirstOrDefault(x=> string.Equals(x.Key ,val));
                if (selectedOption == null)
                {
                    // Falls back to reading the text as an option index, so "2" selects the third
                    // option. Non-numeric text leaves the index at 0, which picks the first
                    // option; an index past the end finds nothing and the method returns without
                    // changing anything.
                    int.TryParse(val, out var selectedIndex);
                    // keep this check in case valuew back will be with its index
                    selectedOption = prop.Options.Skip(selectedIndex).FirstOrDefault();
                }


                if (selectedOption == null)
                    return;
                // Sets both the model's selection and the option's checked flag.
                prop.SelectedValue = selectedOption;
                selectedOption.IsChecked=true;
            }

            private void SetBooleanPropertyValue(IEnumerable<string> propertyValue, BooleanPropertyModel prop)
            {
                var val = false;
                var text = propertyValue.Last();
                var intVal = 0;
                // Accepts true or false in any case, and otherwise an integer where any non-zero
                // value is true: "1" or "5" give true and "0" gives false. Any other text gives
                // false.
                if (!bool.TryParse(text, out val))
                    if (int.TryParse(text, out intVal))
                        val = intVal != 0;

                prop.BooleanValue = val;
            }

            private void SetKVPairPropertyValue(IEnumerable<string> propertyValues, KeyValuePairPropertyModel prop)
            {
                // Unlike the scalar setters, this keeps every value for the name: existing pairs
                // are cleared and each value becomes one pair.
                prop.NameValuePairs.Clear();
                foreach (var kvp in propertyValues)
                {
                    // Each value is split again on '=' and each piece is decoded. A value with no
                    // pieces gives an empty name and value, and pieces after the second are
                    // dropped.
                    var keyvalue = kvp.Split(new[] { '=' },StringSplitOptions.RemoveEmptyEntries).Select(ConnectionStringParser.Decode).ToList();

                    var name = keyvalue.Count > 0 ? keyvalue[0] : string.Empty;
                    var value = keyvalue.Count > 1 ? keyvalue[1] : string.Empty;
                    prop.NameValuePairs.Add(new NameValuePairModel(name, value));
                    
                }
            }
        }   

        private void HelpButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the clicked button's context menu directly below the button on a normal click.
            Button button = (Button)e.Source;
            var cm = button.ContextMenu;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            cm.PlacementTarget = button;
            cm.IsOpen = true;
        }

    }

   
}
