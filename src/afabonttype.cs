/*
 * Holds one tax-rate entry with net, tax and gross amounts, and builds a short display label for
 * it. Only the netto, afa and brutto setters raise PropertyChanged, so bound views refresh when
 * those change but not when afa_ertek, afanev or the flags change.
 */
using System;
using System.ComponentModel;
namespace SelviDor
{
    public class afabonttype : System.ComponentModel.INotifyPropertyChanged
    {
        private double nettoe;
        private double afae;
        private double bruttoe;
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local first, so a subscriber leaving between the null
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        public afabonttype()
        {
            afaid = 0;
            szervizdije = 0;
            reggelie = 0;
        }
        public Int64 afaid { get; set; }
        public string afanev { get; set; }
        public double netto
        {
            get { return nettoe; }
            set { nettoe = value;
                OnPropertyChanged("netto");
            }
        }
        public double afa{
            get { return afae; }
            set
            {
                afae = value;
                OnPropertyChanged("afa");
            }
        }
        public double brutto{
            get { return bruttoe; }
            set
            {
                bruttoe = value;
                OnPropertyChanged("brutto");
            }
        }
        public double afa_ertek
        {
            get;
            set;
        }
        public int szervizdije { get; set; }
        public int reggelie { get; set; }
        /// <summary>
        /// With afa_ertek 27 and szervizdije 1 this gives Program.szerviznev followed by " 27%";
        /// any other szervizdije value gives just "27%".
        /// </summary>
        public string gyorsnev { get {
            if (szervizdije == 1)
            {
                return Program.szerviznev + " " + afa_ertek.ToString() + "%";
            }
            else { return afa_ertek.ToString() + "%"; }
                }
        }
    }
}
