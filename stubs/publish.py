#!/usr/bin/env python3
"""Stand-in for the release publisher and update server, not the real ones.

Makes a release folder that `python3 -m http.server --bind 127.0.0.1 PORT --directory DIR` serves:
a newer full package (<id>-<version>-full.nupkg: a zip with <id>.nuspec and lib/app/...), its
content proof (the layout that PackageContents.Compute documents) and the envelope
releases.<channel>.signed.json, signed with the test key update-signing-key.pem beside this file.
--legacy leaves the content proof out.
Usage: stubs/publish.py DIR [VERSION] [--legacy]
"""
import base64, datetime, hashlib, json, os, struct, subprocess, sys, zipfile

APP_ID, CHANNEL = "ZalreMexBeta", "beta"
KEY = os.path.join(os.path.dirname(os.path.abspath(__file__)), "update-signing-key.pem")


def content_proof(package):
    with zipfile.ZipFile(package) as archive:
        entries = sorted(archive.infolist(), key=lambda entry: entry.filename.encode("utf-16-be"))
        digest = hashlib.sha256(b"zip-contents-sha256-v1\0")
        for entry in entries:
            name = entry.filename.encode("utf-8")
            digest.update(struct.pack(">I", len(name)) + name + struct.pack(">q", entry.file_size))
            digest.update(hashlib.sha256(archive.read(entry)).digest())
        return {"Algorithm": "zip-contents-sha256-v1", "Entries": len(entries),
                "Bytes": sum(entry.file_size for entry in entries), "SHA256": digest.hexdigest().upper()}


def main(folder, version="1.0.1", legacy=False):
    os.makedirs(folder, exist_ok=True)
    name = f"{APP_ID}-{version}-full.nupkg"
    package = os.path.join(folder, name)
    with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.writestr(f"{APP_ID}.nuspec", '<?xml version="1.0" encoding="utf-8"?>\n'
                         '<package xmlns="http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd">\n'
                         f"  <metadata>\n    <id>{APP_ID}</id>\n    <version>{version}</version>\n"
                         f"    <channel>{CHANNEL}</channel>\n  </metadata>\n</package>\n")
        archive.writestr("lib/app/release.txt", f"{APP_ID} {version}\n")
    data = open(package, "rb").read()
    asset = {"PackageId": APP_ID, "Version": version, "Type": "Full", "FileName": name,
             "SHA1": hashlib.sha1(data).hexdigest().upper(), "SHA256": hashlib.sha256(data).hexdigest().upper(),
             "Size": len(data)}
    now = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
    payload = json.dumps({"Schema": 1, "AppId": APP_ID, "Channel": CHANNEL,
                          "PublishedUtc": (now - datetime.timedelta(minutes=5)).isoformat(),
                          "ExpiresUtc": (now + datetime.timedelta(days=30)).isoformat(),
                          "Feed": {"Assets": [asset]},
                          "Contents": None if legacy else {name: content_proof(package)}})
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", KEY], input=payload.encode("utf-8"),
                               capture_output=True, check=True).stdout
    with open(os.path.join(folder, f"releases.{CHANNEL}.signed.json"), "w") as envelope:
        json.dump({"Payload": payload, "Signature": base64.b64encode(signature).decode("ascii")}, envelope)
    print(f"published {name} ({'legacy' if legacy else 'with content proof'}) in {folder}")


if __name__ == "__main__":
    arguments = [argument for argument in sys.argv[1:] if argument != "--legacy"]
    main(*arguments, legacy="--legacy" in sys.argv)
