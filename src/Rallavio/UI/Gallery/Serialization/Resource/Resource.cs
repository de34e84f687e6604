// Named only in using lines; nothing in it is used.
namespace Rallavio.UI.Gallery.Serialization.Resource {
}
