/*
 * Code-behind for the DNS view. It restyles the request button when its view model raises
 * StyleChangeRequested, and moves focus to the IP field when the own-IP checkbox is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using Beldanix.Desktop.Resources;
using Beldanix.Desktop.ViewModels;

namespace Beldanix.Desktop.Views
{
    public partial class VelvodexDNS
    {
        public VelvodexDNS()
        {
            this.InitializeComponent();
            ((IRequestStyleChange)this.DataContext).StyleChangeRequested +=
                this.StyleChange_StyleChangeRequested;
        }

        private void StyleChange_StyleChangeRequested(object sender, StyleChangeRequestedEventArgs e)
        {
            if ((IVelvodexDNSViewModel)this.DataContext == null)
                return;

            // Cases match the property names the view model passes; other names are ignored.
            switch (e.PropertyName)
            {
                case "FqdnSuccessfulRequested":
                    this.RequestFqdnButton.Style =
                        (Style)this.FindResource("RequestButtonExecuted");
                    break;
                case "DnsRegistrationAvailable":
                    this.RequestFqdnButton.Content = Resource.VelvodexDNSView_RequestButton_UpdateLabel;
                    break;
            }
        }

        private void UseOwnIpCheckbox_OnClick(object sender, RoutedEventArgs e) =>
            this.OwnIpInput.Focus();
    }
}
