/*
 * Holds the bindable data for one carousel step: an image path, an SVG path, an animation path and
 * a description text. Each value is kept in a private backing field and assigned through
 * BaseModel's SetProperty.
 */
namespace EvleVia.Models
{
    public class CarouselStepsModel : BaseModel
    {
        private string imagePath;
        private string svgPath;
        private string animationPath;
        private string descriptionText;

        public string ImagePath
        {
            get => imagePath;
            set => SetProperty(ref imagePath, value);
        }

        public string SvgPath
        {
            get => svgPath;
            set => SetProperty(ref svgPath, value);
        }

        public string AnimationPath
        {
            get => animationPath;
            set => SetProperty(ref animationPath, value);
        }

        public string DescriptionText
        {
            get => descriptionText;
            set => SetProperty(ref descriptionText, value);
        }
    }
}
