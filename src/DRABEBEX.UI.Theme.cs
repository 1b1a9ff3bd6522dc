// The namespace DistributeElementsCommand.cs imports. The command uses nothing from it, so it is
// declared empty.
namespace DRABEBEX.UI.Theme
{
}
