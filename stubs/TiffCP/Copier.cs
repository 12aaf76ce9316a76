// Stand-in for the TiffCP copier, which no registry serves: copies the current page of one TIFF
// into another scanline by scanline, in the compression, fill order and strips asked for.
using BitMiracle.LibTiff.Classic;

namespace BitMiracle.TiffCP {
  public class Copier {
    public Compression m_compression;
    public FillOrder m_fillorder;
    public int m_g3opts;
    public int m_rowsperstrip;

    private static readonly TiffTag[] _pageTags = {
      TiffTag.IMAGEWIDTH, TiffTag.IMAGELENGTH, TiffTag.BITSPERSAMPLE, TiffTag.SAMPLESPERPIXEL,
      TiffTag.PHOTOMETRIC, TiffTag.XRESOLUTION, TiffTag.YRESOLUTION, TiffTag.RESOLUTIONUNIT
    };

    public void Copy(Tiff inImage, Tiff outImage) {
      foreach (TiffTag tag in _pageTags) {
        FieldValue[] value = inImage.GetFieldDefaulted(tag);
        if (value != null) outImage.SetField(tag, value[0].Value);
      }

      int length = inImage.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
      outImage.SetField(TiffTag.COMPRESSION, m_compression);
      outImage.SetField(TiffTag.FILLORDER, m_fillorder);
      if (m_compression == Compression.CCITTFAX3) outImage.SetField(TiffTag.GROUP3OPTIONS, m_g3opts);
      outImage.SetField(TiffTag.ROWSPERSTRIP, m_rowsperstrip == -1 ? length : m_rowsperstrip);

      byte[] scanline = new byte[inImage.ScanlineSize()];
      for (int row = 0; row < length; row++) {
        inImage.ReadScanline(scanline, row);
        outImage.WriteScanline(scanline, row);
      }
    }
  }
}
