#!/bin/bash
# Builds every program and runs all tests through the programs as they start; each test gets its
# own HOME (user data, Mono's registry). Prints "N passed, N failed" and fails when any test does.
cd "$(dirname "$0")/.." || exit 1
if [ -z "$DISPLAY" ]; then exec xvfb-run -a -s "-screen 0 1400x1000x24" bash "$0" "$@"; fi
export MONO_IOMAP=all
ROOT=$PWD
dotnet build GalraVan/GalraVan.csproj -c Release -nologo -v q || exit 1
dotnet build tests/harness/Harness.csproj -c Release -nologo -v q || exit 1
B1=$ROOT/TorriLia/bin/Release B2=$ROOT/GalraVan/bin/Release B3=$ROOT/ObneVio/bin/Release
T=$(mktemp -d) pass=0 fail=0 n=0
trap 'rm -rf "$T"' EXIT
python3 tests/xlsx.py "$T/guests.xlsx"

fresh() {
    n=$((n + 1)); export HOME=$T/home$n; mkdir -p "$HOME"
    rm -rf "/usr/share/GalsavioDesign Studio" 2>/dev/null
    DATA="$HOME/.local/share/GalsavioDesign Studio/Certificate Studio" INSTALL="$HOME/.local/share/GalsavioDesign Studio/Desktop Suite"
}
check() {
    local name=$1; shift
    if "$@" >"$T/out" 2>&1; then pass=$((pass + 1)); echo "ok   $name"
    else fail=$((fail + 1)); echo "FAIL $name"; tail -5 "$T/out" | sed 's/^/     /'; fi
}
code() { local want=$1; shift; "$@"; local got=$?; echo "exit $got, expected $want"; [ "$got" = "$want" ]; }
png() { local file=$1; shift; "$@" && head -c 8 "$file" | grep -q PNG; }
differ() { ! cmp -s "$1" "$2"; }
# Runs a command that ends with a message box and answers the box with Enter.
answer() {
    local title=$1 w; shift; "$@" & local pid=$!
    for i in $(seq 120); do
        kill -0 $pid 2>/dev/null || break; sleep 0.5
        for w in $(xdotool search --name . 2>/dev/null); do
            [ "$(xdotool getwindowname $w)" = "$title" ] && xdotool windowfocus $w key Return
        done
    done
    wait $pid
}
# A stand-in phone: present and authorised, with the connector and its SMS permission or without.
phone() {
    export ADB_STUB_STATE=$T/phone$n; rm -rf "$ADB_STUB_STATE"; mkdir -p "$ADB_STUB_STATE"
    printf 'serial=R58M123\nstate=device\nro.product.model=Galaxy A52\nro.build.version.release=13\nro.build.version.sdk=33\n' >"$ADB_STUB_STATE/device.txt"
    [ "$1" = ready ] && echo com.galsavio.connect.sms >"$ADB_STUB_STATE/packages.txt" && echo "com.galsavio.connect.sms android.permission.SEND_SMS" >"$ADB_STUB_STATE/granted.txt"
    true
}
install() { mono "$B2/GalraVan.exe" --extract-test "$1" && cp "$ROOT/tests/harness/bin/Release/Harness.exe" "$1/"; }

echo "== uninstaller (TorriLia)"
fresh
check "--self-test refuses away from the install root" code 2 mono "$B1/TelvaNo.exe" --self-test
mkdir -p "$INSTALL" && cp "$B1/TelvaNo.exe" "$INSTALL/"
check "--self-test passes in the install root" code 0 mono "$INSTALL/TelvaNo.exe" --self-test
check "--snapshot saves a picture" png "$T/uninstall.png" mono "$B1/TelvaNo.exe" --snapshot "$T/uninstall.png"
check "--remove refuses another root" code 6 mono "$INSTALL/TelvaNo.exe" --remove "$T" 1 0
mkdir -p "$DATA" && touch "$DATA/license.key" && mono "$ROOT/tests/harness/bin/Release/Harness.exe" register
removed() { answer "Деинсталацијата е завршена" mono "$INSTALL/TelvaNo.exe" --remove "$INSTALL" 1 0 && [ ! -d "$INSTALL" ] && [ ! -d "$DATA" ] && code 1 mono "$ROOT/tests/harness/bin/Release/Harness.exe" registered; }
check "--remove deletes the install root, its registry key and the data" removed

echo "== setup wizard (GalraVan)"
fresh
check "--self-test finds the whole payload" code 0 mono "$B2/GalraVan.exe" --self-test
check "--registry-self-test" code 0 mono "$B2/GalraVan.exe" --registry-self-test
extracted() { code 0 mono "$B2/GalraVan.exe" --extract-test "$T/x" && ls "$T/x/TelvaNo.exe" "$T/x/GalraVan.exe" "$T/x/УПАТСТВО_ИНСТАЛАЦИЈА.txt"; }
check "--extract-test writes the programs, adb, the connector and the guide" extracted
phone
check "--phone-probe accepts a compatible phone" code 0 mono "$B2/GalraVan.exe" --phone-probe "$T/x/platform-tools/adb.exe"
rm "$ADB_STUB_STATE/device.txt"
check "--phone-probe with no phone" code 6 mono "$B2/GalraVan.exe" --phone-probe "$T/x/platform-tools/adb.exe"
check "wizard --snapshot saves a picture" png "$T/setup.png" mono "$B2/GalraVan.exe" --snapshot 2 "$T/setup.png"
mkdir -p "$DATA" && touch "$DATA/trial.used"
check "a used trial blocks a new installation" code 30 answer "Пробната верзија е веќе искористена" mono "$B2/GalraVan.exe"

echo "== main program (ObneVio)"
fresh
G=$B3/GalsaNix.exe
check "--smoke-test extracts the engine" code 0 mono "$G" --smoke-test
check "--credential-crypto-test" code 0 mono "$G" --credential-crypto-test
check "--large-json-self-test" code 0 mono "$G" --large-json-self-test
check "--table-self-test loads the recipients" code 0 mono "$G" --table-self-test "$T/guests.xlsx"
check "--table-self-test on a missing file" code 7 mono "$G" --table-self-test "$T/none.xlsx"
check "--sms-multiselect-self-test" code 0 mono "$G" --sms-multiselect-self-test
check "--sms-search-sort-self-test" code 0 mono "$G" --sms-search-sort-self-test
for shot in snapshot brevo-snapshot email-snapshot activation-snapshot trial-snapshot sms-snapshot; do
    check "--$shot saves a picture" png "$T/$shot.png" mono "$G" --$shot "$T/$shot.png"
done
check "the Brevo window differs from the Google one" differ "$T/snapshot.png" "$T/brevo-snapshot.png"
check "--plan-snapshot SMS" png "$T/sms.png" mono "$G" --plan-snapshot SMS "$T/sms.png"
check "--plan-snapshot BASE shows SMS locked" png "$T/base.png" mono "$G" --plan-snapshot BASE "$T/base.png"
check "the plans differ" differ "$T/sms.png" "$T/base.png"
install "$T/app"
phone ready
check "--sms-usb-self-test with the phone connected" code 0 mono "$T/app/GalsaNix.exe" --sms-usb-self-test
rm "$ADB_STUB_STATE/granted.txt"
check "--sms-usb-self-test without the SMS permission" code 8 mono "$T/app/GalsaNix.exe" --sms-usb-self-test
rm "$ADB_STUB_STATE/device.txt"
check "--sms-usb-self-test with no phone" code 8 mono "$T/app/GalsaNix.exe" --sms-usb-self-test

echo "== trial rules, e-mail and engine through the main program's classes"
H=$T/app/Harness.exe
for rule in trial-start trial-expired trial-clock-back trial-email-limits trial-sms-cap; do
    fresh; check "$rule" mono "$H" $rule
done
fresh; check "an updated e-mail account stays selected" mono "$H" accounts-update
printf '<?xml version="1.0"?>\n<configuration><system.net><mailSettings><smtp deliveryMethod="SpecifiedPickupDirectory"><specifiedPickupDirectory pickupDirectoryLocation="%s"/></smtp></mailSettings></system.net></configuration>\n' "$T/mail" >"$H.config"
fresh; mkdir -p "$T/mail"
check "e-mail test and invitations land in the pickup folder, rendered" eval 'mono "$H" email "$T/guests.xlsx" && python3 tests/mail.py "$T/mail"'
fresh; rm -rf "$T/mail"/*
check "an expired trial sends no e-mail" eval 'mono "$H" email-expired "$T/guests.xlsx" && [ -z "$(ls "$T/mail")" ]'
fresh; phone ready
check "engine: sheets, sms-import, sms-send-file to the phone, sms-usage" mono "$H" engine "$T/guests.xlsx"

echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
