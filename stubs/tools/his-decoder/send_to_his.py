# Stand-in for his-decoder's send_to_his.py, which types text into the hospital information system
# (HIS) and is not in this repository. his-inbox.txt beside this file stands in for the HIS: the
# text of the file it is given is appended there.
import os
import sys

with open(sys.argv[1], encoding="utf-8") as f:
    text = f.read()
inbox = os.path.join(os.path.dirname(os.path.abspath(__file__)), "his-inbox.txt")
with open(inbox, "a", encoding="utf-8") as f:
    f.write(text + "\n")
print("已送入 HIS %d 个字符" % len(text))
