/*
 * A frame-driven timer that QSTimerSystem updates. Each timer registers itself on construction,
 * accumulates Time.deltaTime once started, and calls its callback whenever the accumulated time
 * reaches the interval. A repeatCount of -1 repeats without end, a positive count runs down by one
 * per firing, and 0 marks the timer for removal.
 */
using UnityEngine;

public class QSTimer
{
    public delegate void Timeout(QSTimer timer);

    private Timeout OnTimeout;
    private float interval = 1f;
    /// <summary>
    /// -1 means unlimited; 0 means finished, and QSTimerSystem then drops the timer.
    /// </summary>
    private int repeatCount = -1;
    private bool started = false;
    private float timerAccumulate = 0f;

    public Vector3 mVec3_0 = Vector3.zero;
    public int mInt_0 = 0;
    public object[] UserData;

    public QSTimer(Timeout callback, float interval, int repeatCount = -1)
    {
        this.OnTimeout = callback;
        this.interval = interval;
        this.repeatCount = repeatCount;

        QSTimerSystem.Instance.AddTimer(this);
    }


    /// <summary>
    /// A one-shot timer that starts at once; userdata is reachable from the callback as
    /// timer.UserData.
    /// </summary>
    public static QSTimer DelayExec(float time, QSTimer.Timeout callback, params object[] userdata)
    {
        QSTimer timer = new QSTimer(callback, time, 1);
        timer.UserData = userdata;
        timer.Start();
        return timer;
    }

    public static QSTimer RepeatExec(float time, QSTimer.Timeout callback, int repeatCount, params object[] userdata)
    {
        QSTimer timer = new QSTimer(callback, time, repeatCount);
        timer.UserData = userdata;
        timer.Start();
        return timer;
    }

    public int RepeatCount
    {
        get { return repeatCount; }
    }

    public bool Started
    {
        get { return started; }
    }


    //开始计时
    public void Start()
    {
        started = true;
    }


    public void Start(float interval)
    {
        this.interval = interval;
        started = true;
    }

    //停止
    public void Stop()
    {
        // Pauses without clearing timerAccumulate, so a later Start resumes the partial count.
        started = false;
    }

    /// <summary>
    /// Sets repeatCount to 0 so the system removes the timer on its next update; it can fire the
    /// callback once first.
    /// </summary>
    public void ToDelete(bool callTimeoutFunc = false)
    {
        repeatCount = 0;
        if (callTimeoutFunc && OnTimeout != null)
        {
            OnTimeout(this);
        }
        OnTimeout = null;
    }


    /// <summary>
    /// 更新计时器，到时触发回调
    /// </summary>
    public void Update()
    {
        // A timer with no callback is treated as finished.
        if (OnTimeout == null)
            repeatCount = 0;

        if (repeatCount == 0)
            return;

        if (!started)
            return;


        timerAccumulate += Time.deltaTime;

        if (timerAccumulate >= interval)
        {
            // Resets to 0 instead of subtracting the interval, so any overshoot is lost: interval
            // 1 with 0.4-second frames fires at 1.2 and then at 2.4.
            timerAccumulate = 0;
            if (repeatCount > 0)
                repeatCount--;

            // The count is decremented before the call, so a throwing callback still uses up a
            // repetition.
            try
            {
                OnTimeout(this);
            }
            catch (System.Exception e)
            {
                Debug.LogError("Catch exception:" + e);
            }
        }
    }
}
