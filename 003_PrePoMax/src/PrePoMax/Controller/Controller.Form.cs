namespace PrePoMax
{
    public partial class Controller
    {
        // Variables                                                                                                                
        private readonly FrmMain _form;


        // Properties                                                                                                               
        // The main window; null in a session without a window.
        public FrmMain Form { get { return _form; } }


        // Constructors                                                                                                             
        public Controller(FrmMain form)
        {
            _form = form;
        }
    }
}
