/*
 * An empty class with no members or behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

public class CPUMemTest {
}
