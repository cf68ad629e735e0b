namespace OpenBve.UserInterface
{
	/// <summary>Where a file's download stands.</summary>
	public enum FileDownloadStatus
	{
		Queued,
		Downloading,
		Verifying,
		Compressing,
		Complete,
		Failed
	}

	/// <summary>The icon a file in the download list is drawn with.</summary>
	public enum FileIconType
	{
		Generic,
		Document,
		Image,
		Audio,
		Archive
	}
}
