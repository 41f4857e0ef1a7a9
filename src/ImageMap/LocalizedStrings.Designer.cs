using System.Windows;
 
namespace ImageMap
{   
    public class LocalizedStrings
    {
        private static AppResources localizedResources = new AppResources();                            
 
        public AppResources LocalizedResources 
        {
            get { return localizedResources; }
        }
    }
}
