// Stand-in for eisiWare's NumericUpDown WPF control (assembly NumericUpDown), which no package
// registry serves: a plain label that shows its Value, with only the member MainWindow uses.
using System.Windows.Controls;

namespace eisiWare
{
    public class NumericUpDown : Label
    {
        double value;

        public double Value
        {
            get { return value; }
            set
            {
                this.value = value;
                Content = value;
            }
        }
    }
}
