/*
 * Holds one name for binding a key to a script, raising a property-change notification through the
 * ViewModel base when Name changes.
 */
using ObdaRia.ModelView;


namespace ObdaRia.Model
{
    /// <summary>
    /// 将按键与脚本对应
    /// </summary>
    public class Alias : ViewModel
    {
        //名字
        public string _name;     
        /// <summary>
        /// 名字
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { 
                // Assigning an equal value is skipped, so bound views get no redundant
                // notification.
                if (_name != value)
                {
                    _name = value;
                    base.OnPropertyChanged(nameof(Name));
                }
            }
        }

        //构造
        public Alias(string alias)
        {
            // The constructor writes the field directly, so no notification is raised.
            _name =alias;
        }
    }
}
