/*
 * Starts the report tool from the command line: it sets up logging, exits with code 1 if no
 * argument is given, then reads options from the first argument. With isVFab set, project details
 * from the second argument override option fields before reports are processed and the app exits;
 * otherwise a ReportManager dialog opens.
 */
using System;
using System.Windows;

namespace vListReportManager {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        public App() {
            BelsaVia.log.init( "vList-Reports" );
            // Index 0 holds the executable path, so a length of 1 or less means no arguments were
            // passed.
            if( Environment.GetCommandLineArgs().Length <= 1 ) {
                BelsaVia.log.info( BelsaVia.log.eApp.CURRENT, "GetCommandLineArgs().Length <= 1" );
                Application.Current.Shutdown( 1 );
                return;
            }

            if( !BelsaVia.startup.check() ) {
                Application.Current.Shutdown( 1 );
                return;
            }
            var args                                    = Environment.GetCommandLineArgs();
            vListReports.reports.common.Options.read( args[1] );
            if( vListReports.reports.common.Options.opt.isVFab ) {
                // A missing second argument or a nonzero read result only logs a warning;
                // processing still runs on the options as read.
                if( Environment.GetCommandLineArgs().Length <= 2 || vListReports.reports.common.vFabProjectInfo.read( args[2] ) != 0 ) {
                    BelsaVia.log.warn( BelsaVia.log.eApp.CURRENT, "vFab Project Information failed to load." );
                } else {
                    // Maps the boolean flag to 1 or 0.
                    vListReports.reports.common.Options.opt.do_optimization = vListReports.reports.common.vFabProjectInfo.inf.vfab_do_optimization == true ? 1 : 0;
                    vListReports.reports.common.Options.opt.project_name    = vListReports.reports.common.vFabProjectInfo.inf.vlist_job_name;
                    vListReports.reports.common.Options.opt.project_number  = vListReports.reports.common.vFabProjectInfo.inf.vfab_fab_so;
                }
                vListReports.App.process();
                Application.Current.Shutdown( 0 );
                return;
            } else {
                var m                                   = new vList.ReportManager.ReportManager( configNameSpace.configCommon.vListReportJson );
                m.ShowDialog();
            }
        }


    }
}
