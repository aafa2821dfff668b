namespace System.Data.Linq
{
	/// <summary>
	/// Declared in System.Data.Linq so code using these names resolves here.
	/// </summary>
	public enum AutoSync
	{
		Default = 0,
		Always = 1,
		Never = 2,
		OnInsert = 3,
		OnUpdate = 4
	};

	public enum ChangeAction
	{
		None = 0,
		Delete = 1,
		Insert = 2,
		Update = 3
	};
}
