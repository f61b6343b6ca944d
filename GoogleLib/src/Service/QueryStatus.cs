namespace GoogleLib.Service
{
	/// <summary>
	/// The batch outcomes the controllers test SyncResult.Status against.
	/// </summary>
	public static class QueryStatus
	{
		public const BatchStatusCode Ok = BatchStatusCode.OK;
		public const BatchStatusCode Created = BatchStatusCode.CREATED;
		public const BatchStatusCode NotFound = BatchStatusCode.NOT_FOUND;
		public const BatchStatusCode Gone = BatchStatusCode.GONE;
	}
}
