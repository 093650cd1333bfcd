// Stand-in for Unity's UnityEngine.ImageConversion: LoadImage reads a PNG's width and height
// from its IHDR header into the texture; no pixels are decoded.
namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int Be(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            return tex.Reinitialize(Be(16), Be(20));
        }
    }
}
