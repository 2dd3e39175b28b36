/*
 * Names the output file formats, with fixed values from OpenEXR 0 to None 2.
 */
namespace prinevia.runtime
{
	public enum FileFormat
	{
		OpenEXR = 0,
		PNG = 1,
		None = 2
	}
}
