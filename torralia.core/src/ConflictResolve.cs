namespace torralia.core
{
	/// <summary>This enum defines the possible collision resolution values to use</summary>
	public enum ConflictResolve
	{
		/// <summary>
		/// Handlers set this through a ref parameter, so the value they leave in place is the
		/// choice the sync acts on.
		/// </summary>
		KeepOutlook,
		KeepOther,
		SkipOver,
		KeepThis,
		UseNewer,
		Cancel,
	}
}
