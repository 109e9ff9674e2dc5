/*
 * Holds only a private Name property and a default constructor.
 */
namespace EvviLio.Classes {
    public class CarouselViewItem {
        private string Name { get; set; }
        public CarouselViewItem() {

        }
    }
}
