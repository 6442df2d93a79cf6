namespace SysAdminTools.Modules.NetworkScanner.Services.Snmp;

/// <summary>Classification result for a topology node.</summary>
public enum TopoKind { Router, Switch, Firewall, AccessPoint, Server, Printer, Workstation, Device, Unknown }
