/*
 * Serializable sound-effect request whose equality and hash depend only on id and loop.
 */
using UnityEngine;

[System.Serializable]
public class SEParam  {
  public int id;
  public bool	loop;

  // 同じidとloopの要求は同じものとして扱う
  public override bool Equals(object obj) {
    SEParam other = obj as SEParam;
    return other != null && other.id == id && other.loop == loop;
  }

  public override int GetHashCode() {
    // Example: id 3 looping hashes to 7, non-looping to 6.
    return id * 2 + (loop ? 1 : 0);
  }
}
