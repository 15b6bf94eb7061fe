namespace Briberio {
}
