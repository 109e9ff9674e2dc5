/*
 * Holds no state or behaviour beyond a default constructor.
 */
namespace EvviLio.Classes {
    public class CarouselView {

        public CarouselView() {

        }

    }
}
