// The namespace LeaderToolsPalette.DefaultTags.cs imports. The palette uses nothing from it, so it is
// declared empty.
namespace CategoryLocationOffsets
{
}
