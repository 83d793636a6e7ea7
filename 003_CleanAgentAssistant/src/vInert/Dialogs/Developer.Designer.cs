using System.CodeDom.Compiler;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
namespace vInert.Dialogs
{
    public partial class Developer : Window
    {

        public Developer() : base()
        {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
        }
    }
}
