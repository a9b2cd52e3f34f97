using System;
using System.Diagnostics;
using System.Windows.Input;
using System.ComponentModel;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.Windows
{
    /// <summary>
    /// An ICommand whose delegates can be replaced at run time. It also reports IsEnabled changes
    /// for bindings.
    /// </summary>
    public class DynamicCommand : ICommand, INotifyPropertyChanged
    {
        /// <summary>
        /// The constructor always overwrites these defaults. A null delegate passed in makes
        /// Execute or CanExecute throw.
        /// </summary>
        private Action<object> execute = p => {};
        private Func<object, bool> canExecute = p => { return false; };

        #region Constructors

        public DynamicCommand(Action<object> execute, Func<object, bool> canExecute) 
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        #endregion

        /// <summary>
        /// Reset does not raise CanExecuteChanged. Call RaiseCanExecuteChanged afterwards so bound
        /// controls re-query.
        /// </summary>
        public void Reset(ICommand command)
        {
            this.execute = command.Execute;
            this.canExecute = command.CanExecute;
        }

        #region Public Methods

        public void Execute(object parameter)
        {
            this.execute(parameter);
        }

        public bool CanExecute(object parameter)
        {
            return this.canExecute(parameter);
        }

        /// <summary>
        /// Evaluated with a null parameter, so it can differ from CanExecute called with a real
        /// argument.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return this.canExecute(null);
            }
        }
        #endregion

        #region ICommand Members

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Notifies command sources and any binding on IsEnabled together.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            var handler = this.CanExecuteChanged;
            if ( handler != null )
            {
                handler(this, EventArgs.Empty);
            }
            OnPropertyChanged("IsEnabled");
        }

        #endregion

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event for the property specified
        /// in the e argument.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The PropertyChangedEventArgs object associated with the property.</param>
        public virtual void OnPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null)
                PropertyChanged(this, e);
        }

        public virtual void OnPropertyChanged(string name)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public virtual void OnPropertyChanged(string[] names)
        {
            foreach (string name in names)
            {
                OnPropertyChanged(name);
            }
        }

        /// <summary>
        /// Warns the developer if this type does not have
        /// a public property with the specified name.
        /// This method does not exist in a Release build.
        /// </summary>
        [Conditional("DEBUG"), DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,  
            // public, instance property on this object.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                // Calls to this method are removed unless DEBUG is defined, so this never runs in
                // other builds.
                string msg = "Invalid property name: " + propertyName;
                DebugHelper.Assert(false, msg);
                throw new ArgumentException(msg);
            }
        }
        #endregion
    }
}
