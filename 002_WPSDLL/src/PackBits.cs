using System;

public static class PackBits
{
    private const int DUMP = 0;
    private const int RUN = 1;
    private const int MINRUN = 2;
    private const int MAXRUN = 128;
    private const int MAXDAT = MAXRUN;
    public static int packbits(byte[] source, byte[] dest, int size)
    {
        byte LastByte;
        byte data1;
        int state = DUMP;
        int j = 0; /* buffer index */
        int n = 0; /* start of run */
        int lastrun = 0; /* output byte count */
	    byte[] buf = new byte[ 256 ];
        int srcIndex = 0;
        int dstIndex = 0;
        buf[0] = LastByte = source[srcIndex++];
        j = 1;
        size--;
        for (; size > 0; size--)
        {
            buf[j++] = data1 = source[srcIndex++];
            switch (state)
            {
                case DUMP: /* unknown mode */
                           /* if the buffer is full, dump it out */
                    if (j > MAXRUN)
                    {
                        dest[dstIndex++] = (byte)(j - 2);
                        Array.Copy(buf, 0, dest, dstIndex, j - 1);
                        dstIndex += (j - 1);
                        lastrun += j;
                        buf[0] = data1; /* make it the possible start of a run */
                        j = 1;
                        n = 0;
                    }
                    else if (data1 == LastByte)
                    {
                        if (j - n >= MINRUN)
                        { /* we have a winner... */
                            if (n > 0)
                            { /* save old data */
                                dest[dstIndex++] = (byte)(n - 1);
                                Array.Copy(buf, 0, dest, dstIndex, n);
                                dstIndex += n;
                                lastrun += n + 1;
                            }
                            state = RUN;
                        }
                        else if (n == 0)
                            state = RUN;
                        /* else, we have a short run going - don't touch n */
                    }
                    else
                        n = j - 1; /* maybe this is the start of a run */
                    break;

                case RUN: /* inside a run */
                          /* if this is the end of the run, or the run is too long,
                                        issue a code to end it */
                    if (data1 != LastByte || (j - n) > MAXRUN)
                    {
                        dest[dstIndex++] = (byte)(-(j - n - 2));
                        dest[dstIndex++] = LastByte;
                        lastrun += 2;
                        buf[0] = data1; /* start a new buffer */
                        j = 1;
                        n = 0;
                        state = DUMP;
                    }
                    break;
            }
            LastByte = data1;
        }
        /* when we reach here, we are either in the middle of copying a dump
            or in the middle of a run. */
        switch (state)
        {
            case DUMP: dest[dstIndex++] = (byte)(j - 1); /* j can't be 0 */
                Array.Copy(buf, 0, dest, dstIndex, j);
                lastrun += (j + 1);
                break;

            case RUN: dest[dstIndex++] = (byte)(-(j - n - 1));
                dest[dstIndex] = LastByte;
                lastrun += 2;
                break;
        }

        return lastrun;
    }

    public static int unpackbits(byte[] sourcep, byte[] destp, int destcount)
    {
        int n;
        int bcnt = 0;
        int destcnt = 0;

        while (bcnt < destcount)
        {
            n = (sbyte)sourcep[bcnt++];
            if (n == -128)
                continue;
            else if (n < 0)
            {
                n = (-n) + 1;
                if (destcnt + n > destp.Length) return -1;
                if (bcnt >= sourcep.Length) return -1;
                destp.AsSpan().Slice(destcnt, n).Fill(sourcep[bcnt]); bcnt++;
                destcnt += n;
            }
            else
            {
                n++;
                if (destcnt + n > destp.Length) return -1;
                if (bcnt + n > sourcep.Length) return -1;
                Array.Copy(sourcep, bcnt, destp, destcnt, n);
                bcnt += n;
                destcnt += n;
            }
        }

        if (bcnt != destcount)
            return -1;

        return destcnt;
    }
}
