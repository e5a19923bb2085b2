using UnityEngine;

[System.Serializable]
public class SEParam  {
  public int id;
  public bool	loop;
}
