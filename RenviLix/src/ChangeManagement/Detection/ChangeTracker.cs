namespace RenviLix.ChangeManagement.Detection
{
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// Records the PropertyChanged events of a notification object while a row is applied to it: whether
    /// anything changed and, if asked for, the names of the changed properties.
    /// </summary>
    internal class ChangeTracker
    {
        private readonly bool _collectPropertyNames;

        public ChangeTracker()
            : this(false)
        {
        }

        public ChangeTracker(bool collectPropertyNames)
        {
            _collectPropertyNames = collectPropertyNames;
        }

        public bool HasBeenChanged { get; private set; }

        public List<string> ModifiedProperties { get; } = new List<string>();

        public void PropertyChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            HasBeenChanged = true;
            if (_collectPropertyNames && !ModifiedProperties.Contains(e.PropertyName))
            {
                ModifiedProperties.Add(e.PropertyName);
            }
        }
    }
}
