/*
 * Base for the view models, which talk to a page only through events: navigation, redraw,
 * notifications and log text are raised with the view model as sender, and the page subscribes to
 * act on them. Each raise uses a null-conditional invoke, so with no subscriber nothing happens.
 */
using System;
using System.Security.Claims;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Customer.Models;
using Bratalor.Central.Cloud.Domain.Customer.Queries;
using SyroRix.CloudCore.Domain.Exceptions;
using Bratalor.Central.Store.Domain.Common.Models;
using Bratalor.Central.WebClient.Domain.Customer;

namespace Bratalor.Central.Store.Domain.Common
{
    public abstract class BaseViewModel
    {
        #region Properties

        /// <summary>
        /// Set by derived classes around their load work, so a page can read it to show a loading
        /// state.
        /// </summary>
        public bool IsLoading { get; protected set; }

        #endregion

        #region Event Handlers

        public event EventHandler DataChangedEventHandler;

        public event EventHandler<string> NavigateEventHandler;

        public event EventHandler<NotificationViewModel> NotificationMessageEventHandler;

        public event EventHandler<string> LogMessageEventHandler;

        #endregion

        #region Methods
        protected virtual void Navigate(string uri)
        {
            this.NavigateEventHandler?.Invoke(this, uri);
        }

        protected virtual void DataChanged()
        {
            this.DataChangedEventHandler?.Invoke(this, new EventArgs());
        }

        protected virtual void ShowNotificationMessage(NotificationViewModel messageData)
        {
            this.NotificationMessageEventHandler?.Invoke(this, messageData);
        }

        protected virtual void LogMessage(string logMessage)
        {
            this.LogMessageEventHandler?.Invoke(this, logMessage);
        }

        /// <summary>
        /// Builds a fixed error notification that carries the exception's full text as its log
        /// message, and sends it through ShowNotificationMessage, so an override of that method
        /// also sees it.
        /// </summary>
        protected virtual void ShowOptimisticConcurrencyMessage(OptimisticConcurrencyException ex)
        {
            this.ShowNotificationMessage(new NotificationViewModel
            {
                Detail = "We are unable to process your request. The data on this page appears to be out of date. Please refresh the page and try again",
                LogMessage = ex.ToString(),
                Severity = MessageSeverityEnum.Error,
            });
        }
        #endregion
    }
}
