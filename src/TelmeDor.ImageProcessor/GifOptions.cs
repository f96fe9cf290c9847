/*
 * Names the palette and dither choices that the GIF save path maps request strings onto.
 */
namespace TelmeDor.ImageProcessor
{
	public enum Palette
	{
		BlackWhite,
		Grayscale,
		Adaptive,
		WebSafe
	}
	
	public enum DitherMethod
	{
		None,
		Auto,
		FloydSteinberg,
		JarvisJudiceNinke,
		Stucki,
		Burkes,
		Sierra3,
		Sierra2,
		Sierra24A,
	}
}
