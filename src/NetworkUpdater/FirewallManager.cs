/*
 * Adds and removes Windows Firewall rules through the firewall's COM policy and rule objects,
 * which are created from their ProgIDs on every call. AuthorizeApplication adds three allow rules
 * under one group title read from resources: inbound and outbound UDP 1900 for the SSDP service
 * inside svchost, and outbound TCP 443 for the given executable. DeauthorizeApplication removes
 * rules by the same three names, so the name format must stay identical in both methods.
 * GloballyOpenPort adds a single TCP allow rule for a local port. Each add is guarded by a name
 * lookup over the existing rules, so repeated calls don't create duplicates.
 */
namespace Updater
{
    using System;
    using System.Globalization;
    using System.Runtime.InteropServices;

    using log4net;
    
    internal static class FirewallManager
    {
        /// <summary>
        /// ProgIDs of the firewall COM classes; a fresh policy object and fresh rule objects are
        /// created from them on each call rather than cached.
        /// </summary>
        private const string FirewallPolicyProgId = "HNetCfg.FwPolicy2";
        private const string FirewallRuleProgId = "HNetCfg.FWRule";
        private static readonly ILog Log = LogManager.GetLogger(typeof(FirewallManager));

        /// <summary>
        /// Returns false only when the policy object comes back null. It returns true once the
        /// policy exists, even if a rule object comes back null and that rule is skipped. It also
        /// returns true on any COMException thrown partway, so earlier rules may already be added
        /// while later ones are not. Other exception types reach the caller.
        /// </summary>
        public static bool AuthorizeApplication(string applicationPath) 
        {
            // A missing resource yields an empty title, so the rule names become just the
            // suffixes, such as " (SSDP-in)", and the group is empty.
            string applicationTitle = FirewallManager.GetResource("NetworkUpdaterTitle");
            string ssdpRuleDescription = FirewallManager.GetResource("SsdpFirewallRuleDescription");
            string httpsRuleDescription = FirewallManager.GetResource("HttpsFirewallRuleDescription");

            FirewallManager.Log.Info("Creating firewall rules...");
            try
            {
                NetFwTypeLib.INetFwPolicy2 firewallPolicy = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID(FirewallManager.FirewallPolicyProgId));
                if (firewallPolicy != null)
                {
                    // Create SSDP firewall rule for incoming discovery requests.
                    var ssdpRule = (NetFwTypeLib.INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID(FirewallManager.FirewallRuleProgId));
                    if (ssdpRule != null)
                    {
                        ssdpRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                        ssdpRule.Grouping = applicationTitle;
                        ssdpRule.Name = applicationTitle + " (SSDP-in)";
                        // The description resource is a format string with the title as {0}: for
                        // "{0} discovery" and the title "Updater" the result is "Updater
                        // discovery".
                        ssdpRule.Description = string.Format(CultureInfo.InvariantCulture, ssdpRuleDescription, applicationTitle);
                        // The rule is bound to the SSDP service running under svchost, not to the
                        // updater process, so it covers the discovery traffic that service
                        // handles.
                        ssdpRule.ApplicationName = @"%systemroot%\system32\svchost.exe";
                        ssdpRule.serviceName = "ssdpsrv";
                        ssdpRule.Direction = NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                        ssdpRule.Enabled = true;
                        ssdpRule.InterfaceTypes = "All";
                        ssdpRule.Protocol = (int)NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
                        // Inbound traffic is matched on the local port 1900 where SSDP listens;
                        // the outbound rule below matches the remote port instead.
                        ssdpRule.LocalPorts = "1900";
                        // int.MaxValue sets every profile bit, so the rule applies in the domain,
                        // private and public profiles alike.
                        ssdpRule.Profiles = int.MaxValue;
                        // Presence is judged by name only, so an existing rule with this name is
                        // left as it is even if its settings differ from the ones built here.
                        if (!FirewallManager.IsRuleAlreadyPresent(firewallPolicy, ssdpRule))
                        {
                            firewallPolicy.Rules.Add(ssdpRule);
                        }
                    }

                    // Create SSDP firewall rule for outgoing discovery requests.
                    ssdpRule = (NetFwTypeLib.INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID(FirewallManager.FirewallRuleProgId));
                    if (ssdpRule != null)
                    {
                        ssdpRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                        ssdpRule.Grouping = applicationTitle;
                        ssdpRule.Name = applicationTitle + " (SSDP-out)";
                        ssdpRule.Description = string.Format(CultureInfo.InvariantCulture, ssdpRuleDescription, applicationTitle);
                        ssdpRule.ApplicationName = @"%systemroot%\system32\svchost.exe";
                        ssdpRule.serviceName = "ssdpsrv";
                        ssdpRule.Direction = NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
                        ssdpRule.Enabled = true;
                        ssdpRule.InterfaceTypes = "All";
                        ssdpRule.Protocol = (int)NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
                        ssdpRule.RemotePorts = "1900";
                        ssdpRule.Profiles = int.MaxValue;
                        if (!FirewallManager.IsRuleAlreadyPresent(firewallPolicy, ssdpRule))
                        {
                            firewallPolicy.Rules.Add(ssdpRule);
                        }
                    }

                    // Create firewall rule to allow outgoing https requests.
                    var httpsOutRule = (NetFwTypeLib.INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID(FirewallManager.FirewallRuleProgId));
                    if (httpsOutRule != null)
                    {
                        httpsOutRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                        httpsOutRule.Grouping = applicationTitle;
                        httpsOutRule.Name = applicationTitle + " (HTTPS-out)";
                        httpsOutRule.Description = string.Format(CultureInfo.InvariantCulture, httpsRuleDescription, applicationTitle);
                        // Unlike the SSDP rules, this one is tied to the executable path passed
                        // in, so only that program gets outbound TCP 443.
                        httpsOutRule.ApplicationName = applicationPath;
                        httpsOutRule.Direction = NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
                        httpsOutRule.Enabled = true;
                        httpsOutRule.InterfaceTypes = "All";
                        httpsOutRule.Protocol = (int)NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                        httpsOutRule.RemotePorts = "443";
                        httpsOutRule.Profiles = int.MaxValue;
                        if (!FirewallManager.IsRuleAlreadyPresent(firewallPolicy, httpsOutRule))
                        {
                            firewallPolicy.Rules.Add(httpsOutRule);
                        }
                    }

                    return true;
                }
            }
            catch (COMException)
            {
                // Assume success.
                return true;
            }

            return false;            
        }

        /// <summary>
        /// Removes the three rules by the names AuthorizeApplication gives them. The title comes
        /// from the same resource, so a different resource value would leave the earlier rules in
        /// place. Every exception is swallowed and nothing is reported back.
        /// </summary>
        public static void DeauthorizeApplication(string applicationPath) {
            string applicationTitle = FirewallManager.GetResource("NetworkUpdaterTitle");

            FirewallManager.Log.Info("Creating firewall rules...");
            try
            {
                NetFwTypeLib.INetFwPolicy2 firewallPolicy = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID(FirewallManager.FirewallPolicyProgId));
                if (firewallPolicy != null)
                {
                  firewallPolicy.Rules.Remove(applicationTitle + " (SSDP-in)");
                  firewallPolicy.Rules.Remove(applicationTitle + " (SSDP-out)");
                  firewallPolicy.Rules.Remove(applicationTitle + " (HTTPS-out)");
                }
            }
            catch {}
        }

        // Open TCP/UDP (whichever is needed by your application) port such that all users
        // can see this port is open (not blocked).  This is done via the Windows Firewall API.
        public static bool GloballyOpenPort(string title, int portNumber, string description)
        {
            // Returns true when the rule was added or a rule with the same name already existed,
            // and also on a COMException. Returns false when the policy or rule object comes back
            // null.
            try
            {
                NetFwTypeLib.INetFwPolicy2 firewallPolicy = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID(FirewallManager.FirewallPolicyProgId));
                if (firewallPolicy != null)
                {
                    // Sets TCP, since a rule for any protocol takes no ports; direction and
                    // application keep the rule object's defaults.
                    var openPortRule =
                        (NetFwTypeLib.INetFwRule)
#pragma warning disable 618
                        Activator.CreateInstance(Type.GetTypeFromProgID(FirewallManager.FirewallRuleProgId));
#pragma warning restore 618

                    if (openPortRule != null)
                    {
                        openPortRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                        // No grouping or profiles are set, so the rule sits outside the updater's
                        // group and its profiles stay at the rule object's default. The title
                        // alone is what IsRuleAlreadyPresent compares.
                        openPortRule.Name = title;
                        openPortRule.Description = description;
                        openPortRule.Protocol = (int)NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                        // Invariant formatting keeps the port as plain digits, so 8080 becomes
                        // "8080" whatever the current culture.
                        openPortRule.LocalPorts = portNumber.ToString(CultureInfo.InvariantCulture);
                        openPortRule.Enabled = true;
                        openPortRule.InterfaceTypes = "All";
                        if (!FirewallManager.IsRuleAlreadyPresent(firewallPolicy, openPortRule))
                        {
                            firewallPolicy.Rules.Add(openPortRule);
                        }
                        return true;
                    }
                }
            }
            catch (COMException)
            {
                // assume success
                return true;
            }

            return false;
        }

        // All of this is because Windows 7's firewall does not ask for authorization,
        // and we want to be sure that the Firewall rule is set.
        private static bool IsRuleAlreadyPresent(NetFwTypeLib.INetFwPolicy2 firewallPolicy, NetFwTypeLib.INetFwRule firewallRule)
        {
            // Walks every rule in the policy on each call, so the cost grows with the number of
            // rules on the machine; the match is an exact, case-sensitive comparison of Name.
            foreach (object rule in firewallPolicy.Rules)
            {
                if (((NetFwTypeLib.INetFwRule)(rule)).Name == firewallRule.Name) 
                {
                    return true;
                }
            }
            
            return false;
        }
        

        /// <summary>
        /// Wraps the resource lookup so that a missing resource, or any exception during lookup,
        /// gives an empty string; callers never receive null.
        /// </summary>
        private static string GetResource(string resourceName)
        {
            string msg = null;
            try
            {
                msg = Matrox.MatroxCommon.GetResourceString(resourceName);
            }
            catch
            {
            }

            if (msg == null)
            {
                msg = string.Empty;
            }

            return msg;
        }
    }
}
