/*
 * Progress goes from 0 to 1 to 2. StartGettingPortfolio hooks both data-set events and requests
 * the clients. The client answer sets 1 and requests the orders. The order answer sets 2 and
 * raises OnPortfolioLoaded. Each handler unhooks itself once its step is done, so later answers
 * leave Progress alone.
 */
using System;
using TALRANIA.Net.Communication;
using TALRANIA.Net.Data;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Loads the user's clients, then their orders, in the background after login. Progress
    /// counts the steps done; QueryPortfolioComponents asks again for the step that is missing.
    /// </summary>
    public class PortfolioLoader
    {
        readonly string _userId;
        readonly RTCommunication _comm;
        readonly S21DSet _dset;

        public event EventHandler OnPortfolioLoaded;

        public int Progress { get; private set; }

        public bool IsHasAllData => Progress >= 2;

        public PortfolioLoader(string userId, RTCommunication comm, S21DSet dset)
        {
            _userId = userId;
            _comm = comm;
            _dset = dset;
        }

        public void StartGettingPortfolio()
        {
            _dset.OnAllClientLastData += Dset_OnAllClientLastData;
            _dset.OnAllOrderLastData += Dset_OnAllOrderLastData;
            QueryPortfolioComponents();
        }

        public void QueryPortfolioComponents()
        {
            // At Progress 2 nothing is sent, so calling this after loading has no effect.
            if (Progress == 0)
                _comm.RequestAllClient(_userId);
            else if (Progress == 1)
                _comm.RequestAllOrder(_userId, App.StatusUser);
        }

        private void Dset_OnAllClientLastData(object sender, EventArgs e)
        {
            _dset.OnAllClientLastData -= Dset_OnAllClientLastData;
            Progress = 1;
            QueryPortfolioComponents();
        }

        private void Dset_OnAllOrderLastData(object sender, EventArgs e)
        {
            // An order answer that arrives before the clients is ignored, so that step waits for
            // its own request.
            if (Progress != 1)
                return;
            _dset.OnAllOrderLastData -= Dset_OnAllOrderLastData;
            Progress = 2;
            OnPortfolioLoaded?.Invoke(this, EventArgs.Empty);
        }
    }
}
