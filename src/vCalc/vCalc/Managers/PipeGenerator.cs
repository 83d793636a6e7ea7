/*
 * Builds a 3D pipe generator, a pipe manager for it, and draw-options and options proxies bound to
 * that manager, then initializes the manager with both proxies before handing the manager to the
 * 3D generator.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Drawing;
using System.Windows.Threading;

using vCalcData;
using ZenbeRel;
using vCalc.Calculations;
using BelsaVia;
using Color = System.Windows.Media.Color;
using MColor = System.Windows.Media.Color;
using System.Runtime.CompilerServices;

namespace vCalc.Managers
{
    public class PipeGenerator
    {
        public PipeGenerator3D pg3d;
        public ProxyPGO pgo;
        public SimpleDrawOptions sdo;

        public PipeManager pm;

        public PipeGenerator() 
        {
            pg3d = new PipeGenerator3D();
            pm = new PipeManager(pg3d);
            sdo = new SimpleDrawOptions(pm);
            pgo = new ProxyPGO(pm);

            pm.Init(sdo, pgo);
            pg3d.Init(pm);
        }

        /// <summary>
        /// Swaps in a new 3D generator and manager while keeping the existing option objects; sdo
        /// and the static PipeGeneratorOptions are pointed at the new manager before Init runs.
        /// </summary>
        public void Rebind()
        {
            pg3d = new PipeGenerator3D();
            pm = new PipeManager(pg3d);
            sdo.pm = pm;
            PipeGeneratorOptions.pm = pm;
            pm.Init(sdo, pgo);
            pg3d.Init(pm);
        }
    }
}
