namespace IxleZo.Models.Settings
{
    public class ImageSize
    {
        public string Name { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
