namespace System.Data.Linq
{
	/// <summary>
	/// Declared in System.Data.Linq so code using these names resolves here; internal, so that
	/// callers which reference the real System.Data.Linq see only that one.
	/// </summary>
	internal enum AutoSync
	{
		Default = 0,
		Always = 1,
		Never = 2,
		OnInsert = 3,
		OnUpdate = 4
	};

	internal enum ChangeAction
	{
		None = 0,
		Delete = 1,
		Insert = 2,
		Update = 3
	};
}
