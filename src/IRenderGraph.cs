/*
 * Declares what a loaded scene exposes: its source file path, scene offset, bounding outline and
 * root node, drawn by RenderScene for a Revit view and display style. An implementation also
 * raises a scene-visibility event and must be disposed. LoadedEnum and FileTypeEnum label the load
 * state and the three file formats, each described by its attribute text.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using PrfRenderGraphNode = ZenteVel.RevitPlugin.Prf.PrfRenderGraphNode;
using PrfRenderGraphRootNode = ZenteVel.RevitPlugin.Prf.PrfRenderGraphRootNode;
using PrfRenderGraph = ZenteVel.RevitPlugin.Prf.PrfRenderGraph;

namespace ZenteVel.RevitPlugin
{
    public enum LoadedEnum
    {
        UnLoaded,
        Loaded
    }

    public enum FileTypeEnum
    {
        [System.ComponentModel.Description("GL Transmission Format")]
        GlTF,

        [System.ComponentModel.Description("ZenteVel Vector Graphics Format")]
        Pvg,

        [System.ComponentModel.Description("ZenteVel Revit Plugin Format")]
        Prf
    }

    internal interface INotifySceneChanged
    {
        event SceneVisibityChangedEventHandler SceneVisibityChanged;
    }

    internal interface IRenderGraph : INotifySceneChanged, IDisposable
    {
        String FilePath
        {
            get;
        }

        XYZ SceneOffset
        {
            get;
        }

        Outline Outline
        {
            get;
        }

        RenderGraphNode SceneRoot
        {
            get;
        }

        void RenderScene(View view, DisplayStyle displayStyle);
    }
}
