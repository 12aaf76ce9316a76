using System.Drawing;
using System.Drawing.Imaging;

using BitMiracle.LibTiff.Classic;

namespace GartaRix.Imaging {
  public class FaxImaging {
    public FaxImaging() {
    }

    public static int GetPageCount (string imageFile) {
      int pages = 0;

      try {
        using (Bitmap bitmap = new Bitmap (imageFile)) {
          pages = bitmap.GetFrameCount (FrameDimension.Page);
        }
    
      } catch {
        pages = 0;
      }

      return pages;
    }
    
    public static bool IsMultiStrip (string imageFile) {
      bool hasStrips = false;

      try {
        using (Bitmap bitmap = new Bitmap (imageFile)) {
          PropertyItem residInfo;
          
          int maxStripHeight = bitmap.Height;
          
          try {
            // Tag 278 is RowsPerStrip; only its two low bytes are read.
            residInfo = bitmap.GetPropertyItem(278);
            maxStripHeight = (residInfo.Value[1] << 8) | residInfo.Value[0];
          
          } catch {
          }

          // A strip shorter than the image means more than one strip; a missing tag counts as one
          // strip, and an unreadable file counts as not multi-strip.
          hasStrips = maxStripHeight < bitmap.Height;
        }
      
      } catch {
      }

      return hasStrips;
    }
  }
}
