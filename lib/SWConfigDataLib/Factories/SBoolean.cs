namespace SWConfigDataLib.Factories
{
    /// <summary>A filter flag of the data managers: true, false, or null for "do not filter".</summary>
    public struct SBoolean
    {
        private bool? value;

        public SBoolean(bool value)
        {
            this.value = value;
        }

        /// <summary>The flag that filters nothing.</summary>
        public static SBoolean NullBoolean => default(SBoolean);

        public bool IsNull => !value.HasValue;

        public bool Value
        {
            get => value.GetValueOrDefault();
            set => this.value = value;
        }
    }
}
