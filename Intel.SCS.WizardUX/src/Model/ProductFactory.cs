/*
 * Holds one lazily created product for each type argument T, since each closed generic type has
 * its own static fields. Installer creates it with double-checked locking and Product exposes it.
 */
using System.Windows;

namespace Intel.SCS.WizardUX.Model
{
    public class ProductFactory<T> where T : IProduct, new() 
    {
        #region Singleton
        internal IProduct _product;
        private ProductFactory()
        {
            _product = new T();
        }

        private static ProductFactory<T> _installer;
        private static object singletonLock = new object();

        public static ProductFactory<T> Installer
        {
            
            get
            {
                if (_installer == null)
                {
                    lock (singletonLock)
                    {
                        // The second check inside the lock stops two threads that both saw null
                        // from creating two instances.
                        if (_installer == null)
                        {
                            _installer = new ProductFactory<T>();
                        }
                    }
                }
                return _installer;
            }
        }
        public IProduct Product { get { return _product; } }
        #endregion
    }
}
