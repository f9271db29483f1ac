/*
 * Keeps the list of live QSTimer objects and, on each Update, advances every timer, then removes
 * those whose RepeatCount has reached 0. The instance is created on first access.
 */
using UnityEngine;
using System.Collections.Generic;

public class QSTimerSystem
{
    private static QSTimerSystem instance = null;
    public static QSTimerSystem Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new QSTimerSystem();
            }
            return instance;
        }
    }

    public QSTimerSystem()
    {
    }

    private List<QSTimer> timerList = new List<QSTimer>();

    public void Init()
    {
    }

    public void Clear()
    {
        timerList.Clear();
    }


    public void Update()
    {
        // Count is re-read on each pass, so a timer created inside a callback is appended and
        // updated in the same pass; exceptions are logged per timer.
        for (int i = 0; i < timerList.Count; ++i)
        {
            QSTimer timer = timerList[i];
            try
            {
                timer.Update();
            }
            catch (System.Exception e)
            {
                Debug.LogError("Catch exception:" + e);
            }
        }

        // 删除无效timer
        for (int i = timerList.Count - 1; i >= 0; --i)
        {
            // Walks backwards so that RemoveAt does not shift entries not yet visited.
            QSTimer timer = timerList[i];
            if (timer.RepeatCount == 0)
            {
                timerList.RemoveAt(i);
            }
        }

    }

    public void AddTimer(QSTimer timer)
    {
        // A timer already in the list is not added twice.
        if (timerList.IndexOf(timer) != -1)
            return;

        timerList.Add(timer);
    }
}
