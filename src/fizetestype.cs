/*
 * Holds one payment line: a currency id, an amount, an exchange rate, long and short names, and a
 * kesz flag. Only the osszeg setter raises PropertyChanged.
 */
using System;
using System.ComponentModel;
namespace SelviDor
{
    public class fizetestype : System.ComponentModel.INotifyPropertyChanged
    {
        private double osszege;
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        public Int64 penznem { get; set; }
        public double osszeg {
            get { return osszege; }
            set
            {
                osszege = value;
                OnPropertyChanged("osszeg");
                // A second notification under the name "osszegnev" is raised whenever the amount
                // changes, so anything bound under that name also refreshes.
                OnPropertyChanged("osszegnev");
            }
        }
        public double arfolyam { get; set; }
        public string hosszunev { get; set; }
        public string rovidnev { get; set; }
        public int kesz { get; set; }

        public fizetestype()
        {
        }
    }
}
