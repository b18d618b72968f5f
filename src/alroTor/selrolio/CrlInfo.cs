/*
 * Declares a class whose only member is a public parameterless constructor.
 */
namespace alroTor.selrolio {
    class CrlInfo {

        public CrlInfo() {
        }

    }
}
