using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Web;
using System.Windows;
using System.Timers;
using System.Threading;

namespace garmeTo {
    public abstract class ClassDynDNS {
        public abstract string actBezeichnung { get; }
        public const string logFile = "DynDns.log";

        /// <summary>
        /// name of dyndns user
        /// </summary>
        protected string user="";

        /// <summary>
        /// password for dyndns user
        /// </summary>
        protected string password="";

        /// <summary>
        /// domain registered to this user
        /// </summary>
        protected string domain="";

        /// <summary>
        /// Check for ip address changes every hour:
        /// </summary>
        private System.Timers.Timer updateTimer;

        /// <summary>
        /// true between start and stop: only then is the timer set again after a check
        /// </summary>
        private bool actGestartet;

        public delegate void DynDnsIpEvent(string ipAddr);
        
        /// <summary>
        /// raised when the ip is sucessfully updated
        /// </summary>
        public event DynDnsIpEvent IpUpdated;

        /// <summary>
        /// delegate to raise when the ip update has failed
        /// </summary>
        /// <param name="error">error message</param>
        public delegate void IpUpdateFailedEventHandler(string error);

        /// <summary>
        /// raised when updating the ip address has failed
        /// </summary>
        public event IpUpdateFailedEventHandler IpUpdateFailed;

        /// <summary>
        /// true while an update is running
        /// </summary>
        public bool actBusy {get;private set;}

        /// <summary>
        /// true when ip-address is equal to dnsdomain-ipaddress
        /// </summary>
        public bool actIpUpToDate { get; private set;}
        
        /// <summary>
        /// create a new ClassDynDNS instance
        /// </summary>
        /// <param name="user">name of dyndns user</param>
        /// <param name="password">password for dyndns user</param>
        /// <param name="domain">domain registered to this user</param>
        public ClassDynDNS(string user,string password,string domain) {
            this.user=user;
            this.password=password;
            this.domain=domain;
            updateTimer=new System.Timers.Timer();
            updateTimer.Interval=60000 * 60;
            updateTimer.AutoReset=false;
            updateTimer.Elapsed+=UpdateTimer_Elapsed;
        }

        private void UpdateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            try {
                update(false);
            } catch(Exception) {

            } finally {
                if(actGestartet) updateTimer.Start();
            }
        }

        public string update(bool force) {
            string ipAddr;
            try {
                actBusy =true;
                ipAddr =ModulNetzwerk.getExternalIpAddress();
                log("Externe IP-Adresse ermittelt: " + ipAddr);

                //change the ipaddress only if the dnshost is different from the actual ip
                System.Net.IPHostEntry ips=System.Net.Dns.GetHostEntry(this.domain);
                if(!force && ips.AddressList.Any(ip=>ip.ToString()==ipAddr)) {
                    log(this.domain + " verweist noch immer auf " + ipAddr + ", ein Update ist nicht nötig.");
                } else {
                    string serverMessage;
                    if(!doUpdate(ipAddr,out serverMessage)) {
                        throw new Exception("IP konnte nicht aktualisiert werden. Meldung des Servers: \"" + serverMessage +"\"");
                    } else {
                        log("IP-Update abgeschlossen: " + serverMessage);
                    }
                }
                 
                actIpUpToDate =true;
                actBusy=false;

                if(IpUpdated!=null) IpUpdated(ipAddr);
                return ipAddr;

            } catch(Exception ex) {
                actBusy=false;
                actIpUpToDate=false;
                log(ex.Message);

                if(IpUpdateFailed!=null) IpUpdateFailed(ex.Message);
                throw;
            }
        }

        protected abstract bool doUpdate(string ipAdresse, out string serverMessage);

        /// <summary>
        /// start monitoring the ip address
        /// </summary>
        public void start() {
            if(!updateTimer.Enabled) {
                actGestartet=true;
                log("Client gestartet");
                update(false);
                updateTimer.Start();
            }
        }

        /// <summary>
        /// stop monitoring the ip address
        /// </summary>
        public void stop() {
            actGestartet=false;
            if(updateTimer.Enabled) {
                updateTimer.Stop();
                log("Client gestoppt");
            }
        }
        protected void log(string msg) {
            ModulMsg.insertLog(actBezeichnung + ": " + msg.TrimEnd(), logFile,false);
        }

        /// <summary>
        /// free resources:
        /// </summary>
        public void close() { 
            stop();
            updateTimer?.Dispose();
        }
    }
}
