namespace Object.Wavefront
{
	/// <summary>
	/// Commands recognised in a Wavefront .mtl material library. Unknown is listed first so it has
	/// the value 0, making it the default value of any variable of this type that was never
	/// assigned.
	/// </summary>
	internal enum WavefrontMtlCommands
	{
		/// <summary>Represents an unknown command</summary>
		Unknown,
		/// <summary>Represents the newmtl command</summary>
		NewMtl,
		/// <summary>Represents the Ka command</summary>
		Ka,
		/// <summary>Represents the Kd command</summary>
		Kd,
		/// <summary>Represents the Ks command</summary>
		Ks,
		/// <summary>Represents the Ke command</summary>
		Ke,
		/// <summary>Represents the d command</summary>
		D,
		/// <summary>Represents the map_Ka command</summary>
		Map_Ka,
		/// <summary>Represents the map_Kd command</summary>
		Map_Kd,
		/// <summary>Represents the map_Ke command</summary>
		Map_Ke,
		/// <summary>Represents the illum command</summary>
		Illum
	}

	/// <summary>
	/// Commands recognised in a Wavefront .obj geometry file. As with the material commands,
	/// Unknown is 0 and so is the default value.
	/// </summary>
	internal enum WavefrontObjCommands
	{
		/// <summary>Represents an unknown command</summary>
		Unknown,
		/// <summary>Represents the v command</summary>
		V,
		/// <summary>Represents the vt command</summary>
		VT,
		/// <summary>Represents the vn command</summary>
		VN,
		/// <summary>Represents the vp command</summary>
		VP,
		/// <summary>Represents the f command</summary>
		F,
		/// <summary>Represents the o command</summary>
		O,
		/// <summary>Represents the g command</summary>
		G,
		/// <summary>Represents the s command</summary>
		S,
		/// <summary>Represents the mtllib command</summary>
		MtlLib,
		/// <summary>Represents the usemtl command</summary>
		UseMtl
	}
}
