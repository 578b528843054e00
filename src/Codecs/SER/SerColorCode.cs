namespace AstroPhotoCapture.Codecs.SER
{
    /// <summary>
    /// The numeric values are the SER color ID codes and are written into the file, so they must
    /// not be changed.
    /// </summary>
    public enum SerColorCode
    {
        MONO = 0,   //Indicates : No Bayer encoding => Image must be Mono
        BAYER_RGGB = 8,   //Coding in Bayer RGGB,
        BAYER_GRBG = 9,   //Coding in Bayer GRBG,
        BAYER_GBRG = 10,  //Coding in Bayer GBRG,
        BAYER_BGGR = 11, //Coding in Bayer BGGR,
        BAYER_CYYM = 16, //Coding in Bayer CMYY,
        BAYER_YCMY = 17, //Coding in Bayer YCMY,
        BAYER_YMCY = 18, //Coding in Bayer YMCY,
        BAYER_MYYC = 19,  //Coding in Bayer MYYC,
        RGB = 100, //Image is in RGB
        BGR = 101 //Image is in BGR
    }
}
