# Test helper: checks the .eml files of the pickup folder: the test to the sender, then one
# invitation a recipient with the placeholders rendered, from the accounts in order.
import sys, glob, email
from email import policy
mails = [email.message_from_bytes(open(f, "rb").read(), policy=policy.default) for f in glob.glob(sys.argv[1] + "/*.eml")]
got = {(m["From"].addresses[0].addr_spec, m["To"].addresses[0].addr_spec): (str(m["Subject"]), m.get_content()) for m in mails}
want = {("first@example.org", "first@example.org"): "first@example.org", ("first@example.org", "ana@example.org"): "Ана Петрова",
        ("second@example.org", "marko@example.org"): "Марко Илиев", ("second@example.org", "elena@example.org"): "Елена Стојанова"}
ok = len(mails) == 4 and set(got) == set(want)
for key, name in want.items():
    subject, body = got.get(key, ("", ""))
    ok = ok and subject == "Покана за Годишна конференција" and "Почитувани " + name + "," in body and "https://events.example/s/1" in body and "{" not in body
sys.exit(0 if ok else 1)
