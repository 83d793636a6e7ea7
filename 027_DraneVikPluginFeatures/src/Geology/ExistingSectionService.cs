/*
 * Cross-sections drawn earlier by hand or by another program: the layers whose lines close the
 * rock regions of such a section (used when tracing a region to fill), kept per drawing.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Geology
{
    public static class ExistingSectionService
    {
        private const string Dict = "ZALDELIA_DIACHAT_MCCU";
        private const string LayersKey = "layer-bien";

        private sealed class BoundaryLayers
        {
            public List<string> Layers { get; set; } = new();
        }

        /// <summary>Các layer chứa đường bao vùng đá của mặt cắt có sẵn.</summary>
        public static List<string> LoadBoundaryLayers(Database db) =>
            DwgJsonStore.Get<BoundaryLayers>(db, Dict, LayersKey)?.Layers ?? new List<string>();

        public static void SaveBoundaryLayers(Database db, IEnumerable<string> layers) =>
            DwgJsonStore.Save(db, Dict, LayersKey, new BoundaryLayers { Layers = layers.Distinct().ToList() });
    }
}
