/*
 * Issue carrying a master configuration choice, Issue by default, that is copied to the owning
 * node once the user sets State to Changed. MasterConfiguration must therefore be set before
 * State; the value present at the moment State becomes Changed is the one applied. Without a node
 * nothing is written.
 */
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Interfaces;

namespace PWBaseAddin.TopologyScan.Classes.Issues
{
    /// <summary>MasterConfiguration issue</summary>
    public class clsIssueMasterConfiguration : clsIssueBase
    {


        #region constructor

        /// <summary>constructor</summary>
        public clsIssueMasterConfiguration(clsTopologyNode node) :
            base(enumIssueType.MasterConfiguration, node.Addin, node)
        {
        }

        #endregion


        #region methods

        /// <summary>state change</summary>
        protected override void OnStateChange()
        {
            // The base runs first, so the node is told about the state change before the
            // configuration value is applied to it.
            base.OnStateChange();

            // Any state other than Changed leaves the node's configuration untouched.
            if (State == enumIssueState.Changed)
            {
                if (Node != null)
                {
                    Node.MasterConfiguration = m_MasterConfiguration;
                }
            }
        }
        #endregion

        #region properties

        /// <summary> enable, disable or issue master configuration</summary>
        public enumMasterConfiguration MasterConfiguration
        {
            get
            {
                return (m_MasterConfiguration);
            }
            set
            {
                // Setting the value alone does not touch the node; it takes effect only through a
                // later State change to Changed.
                m_MasterConfiguration = value;
            }
        }
        #endregion

        #region variables

        /// <summary> enable, disable or issue master configuration</summary>
        private enumMasterConfiguration m_MasterConfiguration = enumMasterConfiguration.Issue;

        #endregion

    }

}
