/*
 * Declares event-handler delegate signatures for node and scene visibility-changed notifications.
 */
namespace ZenteVel.RevitPlugin
{
    internal delegate void NodeVisibityChangedEventHandler(object sender, NodeVisibilityChangedEventArgs e);

      internal delegate void SceneVisibityChangedEventHandler(object sender, SceneVisibityChangedEventArgs e);

}
