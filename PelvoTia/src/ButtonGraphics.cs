using System.Windows.Media.Imaging;
using System.Reflection;
using System.IO;

// Summary:
//     Returns the styles of a single button for use in the graphic button.
//     This collection CANNOT BE SERIALIZED!!!!
// 
namespace PelvoTia
{
	internal class ButtonGraphics
	{
		private BitmapFrame src;
	
		/// <summary>
		/// Name must be the full manifest resource name; an unknown name yields a null stream and
		/// BitmapFrame.Create fails.
		/// </summary>
		public ButtonGraphics(string Name)
		{
			Assembly MyAssembly = Assembly.GetExecutingAssembly();
            using (Stream stream = MyAssembly.GetManifestResourceStream(Name))  // Name is the resource within the DLL
            {
				src = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
		}
		
		/// <summary>
		/// Frames are 48 pixels wide and 50 high, laid side by side; index 2 crops x 96 to 144. The
		/// index must stay within the strip width.
		/// </summary>
		public CroppedBitmap GetImage(int index)
		{
			// Page works properly since they are all the same height
			// if they were not, the height would need to change too!
			return new CroppedBitmap(src, new System.Windows.Int32Rect(index * 48, 0, 48, 50));
		}
	}
}
