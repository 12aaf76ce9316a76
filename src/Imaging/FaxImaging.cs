/*
 * Static helpers that read TIFF page counts and strip layout through GDI+, returning 0 or false
 * when the file cannot be read.
 */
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
          // Counts page frames; an unreadable file gives 0.
          pages = bitmap.GetFrameCount (FrameDimension.Page);
        }
    
      } catch {
        pages = 0;
      }

      return pages;
    }
    
    public static bool IsMultiStrip (string imageFile) {
      bool multiStrip = false;

      try {
        using (Bitmap bitmap = new Bitmap (imageFile)) {
          PropertyItem rowsPerStrip;
          
          // Without a RowsPerStrip tag the whole image counts as one strip.
          int maxStripHeight = bitmap.Height;
          
          try {
            // Only the two low bytes of RowsPerStrip are read.
            rowsPerStrip = bitmap.GetPropertyItem((int) TiffTag.ROWSPERSTRIP);
            maxStripHeight = (rowsPerStrip.Value[1] << 8) | rowsPerStrip.Value[0];
          
          } catch {
          }

          // A 2200-row page with 64 rows per strip is multi-strip; one with RowsPerStrip of at
          // least 2200 is not.
          multiStrip = maxStripHeight < bitmap.Height;
        }
      
      } catch {
      }

      return multiStrip;
    }
  }
}
