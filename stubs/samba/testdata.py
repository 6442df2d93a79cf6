"""Test data for the Samba AD DC stand-in (run by samba.sh start, before samba starts, with /usr/bin/python3).

Writes straight into the provisioned sam.ldb in one process: the lockout policy, the ldap/localhost SPN, the
reader account, the share user (exempt from lockout by a password settings object) and the accounts, groups and
computers the AD reports show. Usage: testdata.py SMB_CONF USER_PASSWORD [HOST_NAME ...]
"""
import sys
import time

import ldb
from samba.auth import system_session
from samba.param import LoadParm
from samba.samdb import SamDB

conf, password, host_names = sys.argv[1], sys.argv[2], sys.argv[3:]
lp = LoadParm()
lp.load(conf)
samdb = SamDB(url=lp.samdb_url(), session_info=system_session(), lp=lp)
base = str(samdb.domain_dn())
users = "CN=Users," + base
computers = "CN=Computers," + base
now = time.time()
MINUTE = 60 * 10**7  # 100 ns ticks


def modify(dn, **attrs):
    """Replaces attributes of one object (names with '_' for '-')."""
    ldif = "dn: %s\nchangetype: modify\n" % dn
    for name, value in attrs.items():
        name = name.replace("_", "-")
        ldif += "replace: %s\n%s: %s\n-\n" % (name, name, value)
    samdb.modify_ldif(ldif)


def gentime(days_ago):
    return time.strftime("%Y%m%d%H%M%S.0Z", time.gmtime(now - days_ago * 86400))


def filetime(days_ago):
    return str(int((now - days_ago * 86400 + 11644473600) * 10**7))


def user(sam, given, surname):
    """Creates a user (its CN is the sAMAccountName) and returns its DN."""
    samdb.newuser(sam, password, givenname=given, surname=surname)
    return "CN=%s,%s" % (sam, users)


# Lockout policy: three bad passwords lock an account for 30 minutes.
modify(base, lockoutThreshold=3, lockoutDuration=-30 * MINUTE, lockOutObservationWindow=-30 * MINUTE)

# LDAP bind over Kerberos to the DC named "localhost", as the reader account. The LDAP client's SASL layer
# asks for a ticket to ldap/<this machine's name> when it connects to localhost, so those SPNs go on too.
dc = samdb.search(base, expression="(sAMAccountName=DC1$)", attrs=["servicePrincipalName"])[0]
spns = {str(v).lower() for v in dc["servicePrincipalName"]}
for host in dict.fromkeys(["localhost"] + host_names):
    if "ldap/" + host.lower() not in spns:
        samdb.modify_ldif("dn: %s\nchangetype: modify\nadd: servicePrincipalName\nservicePrincipalName: ldap/%s\n"
                          % (dc.dn, host))
        spns.add("ldap/" + host.lower())
user("reader", "Directory", "Reader")

# The share user, exempt from lockout so failing logons in tests never lock it.
samdb.newuser("shareuser", "Share-Pass-1", givenname="Share", surname="User")
samdb.add_ldif("""dn: CN=NoLockout,CN=Password Settings Container,CN=System,%s
objectClass: msDS-PasswordSettings
msDS-PasswordSettingsPrecedence: 1
msDS-PasswordReversibleEncryptionEnabled: FALSE
msDS-PasswordHistoryLength: 24
msDS-PasswordComplexityEnabled: TRUE
msDS-MinimumPasswordLength: 7
msDS-MinimumPasswordAge: -864000000000
msDS-MaximumPasswordAge: -36288000000000
msDS-LockoutThreshold: 0
msDS-LockoutObservationWindow: -18000000000
msDS-LockoutDuration: -18000000000
msDS-PSOAppliesTo: CN=shareuser,%s
""" % (base, users))

# A member of Domain Admins through another group.
samdb.newgroup("Tier0 Operators")
user("nested.admin", "Nested", "Admin")
samdb.add_remove_group_members("Tier0 Operators", ["nested.admin"])
samdb.add_remove_group_members("Domain Admins", ["Tier0 Operators"])

# A privileged group whose DN needs LDAP filter escaping: Schema Admins moved into "Tier 0, (Admins)".
ou = "OU=Tier 0\\, (Admins),%s" % base
samdb.create_ou(ou)
samdb.rename("CN=Schema Admins,%s" % users, "CN=Schema Admins,%s" % ou)

# A disabled account left in Domain Admins through the same group.
user("former.employee", "Former", "Employee")
samdb.disable_account("(sAMAccountName=former.employee)")
samdb.add_remove_group_members("Tier0 Operators", ["former.employee"])
user("svc.backup", "Backup", "Service")
samdb.setexpiry("(sAMAccountName=svc.backup)", 0, no_expiry_req=True)

# Inactivity: a user last seen 200 days ago, one created 120 days ago who never signed in, a new one.
modify(user("stale.user", "Stale", "User"), whenCreated=gentime(400), lastLogonTimestamp=filetime(200))
modify(user("never.signed", "Never", "Signed"), whenCreated=gentime(120))
user("new.starter", "New", "Starter")

samdb.newgroup("Empty Project Team")

# Enabled computers: two stale ones with their OS, one new.
for name, os_name, created, last in (("OLDPC01", "Windows 10 Pro", 500, 100),
                                     ("OLDPC02", "Windows 7 Professional", 900, 300),
                                     ("NEWPC01", "Windows 11 Pro", 0, None)):
    samdb.newcomputer(name)
    attrs = dict(userAccountControl=4096, operatingSystem=os_name)
    if last is not None:
        attrs.update(whenCreated=gentime(created), lastLogonTimestamp=filetime(last))
    modify("CN=%s,%s" % (name, computers), **attrs)

# Password age (pwdLastSet is set afterwards by samba.sh), and the accounts the bad logons hit.
user("expired.pass", "Expired", "Password")
user("expiring.pass", "Expiring", "Password")
user("locked.user", "Locked", "User")
user("bad.logons", "Bad", "Logons")
