// Named only in using lines; nothing in it is used.
namespace Rallavio.Communication.Data.Builder {
}
