namespace Multiplayer.Data
{
	/// <summary>The aspect a protecting signal is held at.</summary>
	public enum ProtectionAspect : byte
	{
		Red,
		Caution
	}

	/// <summary>What a held signal does: protect the crossover, warn on the approach, or as written.</summary>
	public enum ProtectionRole : byte
	{
		Protecting,
		Approach,
		Custom,
		Route,
		Permissive
	}
}
