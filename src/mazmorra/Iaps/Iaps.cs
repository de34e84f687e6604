// Named only in using lines; nothing in it is used.
namespace mazmorra.Iaps {
}
