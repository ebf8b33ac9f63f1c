/*
 * Maps Japanese source strings to one of two other languages through a fixed key-to-pair table,
 * reading the active language from the game settings on every call. Keys that contain the
 * separator returned by Strings.EQ() are also compiled into regex templates, heaviest first, so a
 * sentence that embeds other phrases can be matched and rebuilt from the target-language template.
 * Each captured phrase is translated by exact lookup and spliced in. Results of template rendering
 * are memoised in a cache that is guarded by one lock and emptied whenever the language changes or
 * the cache grows past its limit. TranslateWithArguments runs Translate first and then fills
 * argument markers in the translated text in order, formatting numbers with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Strings = AppHost.StringTable;
using ShootAndDestroy;

namespace Engine
{
    /// <summary>
    /// All state is static and built during type initialization or on first use, so every caller in
    /// the process shares one table, one template list and one render cache.
    /// </summary>
    public static class Translator
    {
        /// <summary>
        /// Three entries from the string table, read once during static initialization of the
        /// class.
        /// </summary>
        public static readonly string[] Tokens = [Strings.Eq(), Strings.ER(), Strings.Er()];

        /// <summary>
        /// Reads the stored language value on each access, so a settings change takes effect on the
        /// next call with no notification. A missing settings instance counts as 0, and any value
        /// outside 0 to 2 also falls back to 0. For example, a stored 5 or -1 yields (Lang)0, and a
        /// stored 2 yields (Lang)2.
        /// </summary>
        public static Lang Lang => (Lang)((GameSettings.Instance?.Language ?? 0) is var lang && lang >= 0 && lang <= 2 ? lang : 0);

        /// <summary>
        /// Maps each source key to a two-element array of target texts, and Translate reads that
        /// array at index (int)lang - 1. Every array must therefore hold exactly two values in the
        /// same language order. The collection initializer calls Add, so two keys with equal text
        /// throw during static initialization and leave the whole class unusable. Different keys
        /// may share target values. A key containing the Strings.EQ() separator is matched exactly
        /// here and is also compiled into a template by Templates.
        /// </summary>
        public static readonly Dictionary<string, string[]> Translations = new Dictionary<string, string[]>
        {
            { Strings.Es(), [Strings.ET(), Strings.Et()] },
            { Strings.EU(), [Strings.Eu(), Strings.EV()] },
            { Strings.Ev(), [Strings.EW(), Strings.Ew()] },
            { Strings.EX(), [Strings.Ex(), Strings.EY()] },
            { Strings.Ey(), [Strings.EZ(), Strings.Ez()] },
            { Strings.eA(), [Strings.ea(), Strings.eB()] },
            { Strings.eb(), [Strings.eC(), Strings.ec()] },
            { Strings.eD(), [Strings.ed(), Strings.eE()] },
            { Strings.ee(), [Strings.eF(), Strings.ef()] },
            { Strings.eG(), [Strings.eg(), Strings.eH()] },
            { Strings.eh(), [Strings.eI(), Strings.ei()] },
            { Strings.eJ(), [Strings.ej(), Strings.eK()] },
            { Strings.ek(), [Strings.eL(), Strings.el()] },
            { Strings.eM(), [Strings.em(), Strings.eN()] },
            { Strings.en(), [Strings.eO(), Strings.eo()] },
            { Strings.eP(), [Strings.ep(), Strings.eQ()] },
            { Strings.eq(), [Strings.eR(), Strings.er()] },
            { Strings.eS(), [Strings.es(), Strings.eT()] },
            { Strings.et(), [Strings.eU(), Strings.eu()] },
            { Strings.eV(), [Strings.ev(), Strings.eW()] },
            { Strings.ew(), [Strings.eX(), Strings.ex()] },
            { Strings.eY(), [Strings.ey(), Strings.eZ()] },
            { Strings.ez(), [Strings.FA(), Strings.Fa()] },
            { Strings.FB(), [Strings.Fb(), Strings.FC()] },
            { Strings.Fc(), [Strings.FD(), Strings.Fd()] },
            { Strings.FE(), [Strings.Fe(), Strings.FF()] },
            { Strings.Ff(), [Strings.FG(), Strings.Fg()] },
            { Strings.FH(), [Strings.Fh(), Strings.FI()] },
            { Strings.Fi(), [Strings.FJ(), Strings.Fj()] },
            { Strings.FK(), [Strings.Fk(), Strings.FL()] },
            { Strings.Fl(), [Strings.FM(), Strings.Fm()] },
            { Strings.FN(), [Strings.Fn(), Strings.FO()] },
            { Strings.Fo(), [Strings.FP(), Strings.Fp()] },
            { Strings.FQ(), [Strings.Fq(), Strings.FR()] },
            { Strings.Fr(), [Strings.FS(), Strings.Fs()] },
            { Strings.FT(), [Strings.Ft(), Strings.FU()] },
            { Strings.Fu(), [Strings.FV(), Strings.Fv()] },
            { Strings.aV(), [Strings.FW(), Strings.Fw()] },
            { Strings.FX(), [Strings.Fx(), Strings.FY()] },
            { Strings.Fy(), [Strings.FZ(), Strings.Fz()] },
            { Strings.fA(), [Strings.fa(), Strings.fB()] },
            { Strings.fb(), [Strings.fC(), Strings.fc()] },
            { Strings.fD(), [Strings.fd(), Strings.fE()] },
            { Strings.fe(), [Strings.fF(), Strings.ff()] },
            { Strings.fG(), [Strings.fg(), Strings.fH()] },
            { Strings.fh(), [Strings.fI(), Strings.fi()] },
            { Strings.fJ(), [Strings.fj(), Strings.fK()] },
            { Strings.fk(), [Strings.fL(), Strings.fl()] },
            { Strings.fM(), [Strings.fm(), Strings.fN()] },
            { Strings.fn(), [Strings.fO(), Strings.fo()] },
            { Strings.fP(), [Strings.fp(), Strings.fQ()] },
            { Strings.fq(), [Strings.fR(), Strings.fr()] },
            { Strings.fS(), [Strings.fs(), Strings.fT()] },
            { Strings.ft(), [Strings.fU(), Strings.fu()] },
            { Strings.fV(), [Strings.fv(), Strings.fW()] },
            { Strings.fw(), [Strings.fX(), Strings.fx()] },
            { Strings.fY(), [Strings.fy(), Strings.fZ()] },
            { Strings.fz(), [Strings.GA(), Strings.Ga()] },
            { Strings.GB(), [Strings.Gb(), Strings.GC()] },
            { Strings.Gc(), [Strings.GD(), Strings.Gd()] },
            { Strings.GE(), [Strings.Ge(), Strings.GF()] },
            { Strings.Gf(), [Strings.GG(), Strings.Gg()] },
            { Strings.GH(), [Strings.Gh(), Strings.GI()] },
            { Strings.Gi(), [Strings.GJ(), Strings.Gj()] },
            { Strings.GK(), [Strings.Gk(), Strings.GL()] },
            { Strings.Gl(), [Strings.GM(), Strings.Gm()] },
            { Strings.GN(), [Strings.Gn(), Strings.GO()] },
            { Strings.Go(), [Strings.GP(), Strings.Gp()] },
            { Strings.CH(), [Strings.GQ(), Strings.Gq()] },
            { Strings.Ch(), [Strings.GR(), Strings.Gr()] },
            { Strings.CI(), [Strings.GS(), Strings.Gs()] },
            { Strings.GT(), [Strings.Gt(), Strings.GU()] },
            { Strings.Gu(), [Strings.GV(), Strings.Gv()] },
            { Strings.GW(), [Strings.Gw(), Strings.GX()] },
            { Strings.Cd(), [Strings.Gx(), Strings.GY()] },
            { Strings.CF(), [Strings.Gy(), Strings.GZ()] },
            { Strings.Gz(), [Strings.gA(), Strings.ga()] },
            { Strings.Br(), [Strings.gB(), Strings.gb()] },
            { Strings.BS(), [Strings.gC(), Strings.gc()] },
            { Strings.Bs(), [Strings.gD(), Strings.gd()] },
            { Strings.gE(), [Strings.ge(), Strings.gF()] },
            { Strings.gf(), [Strings.gG(), Strings.gg()] },
            { Strings.gH(), [Strings.gh(), Strings.gI()] },
            { Strings.bw(), [Strings.gi(), Strings.gJ()] },
            { Strings.gj(), [Strings.gK(), Strings.gk()] },
            { Strings.gL(), [Strings.gl(), Strings.gM()] },
            { Strings.gm(), [Strings.gN(), Strings.gn()] },
            { Strings.bX(), [Strings.gO(), Strings.go()] },
            { Strings.bY(), [Strings.gP(), Strings.gp()] },
            { Strings.bx(), [Strings.gQ(), Strings.gq()] },
            { Strings.CJ(), [Strings.gR(), Strings.gr()] },
            { Strings.Ci(), [Strings.gS(), Strings.gs()] },
            { Strings.Cj(), [Strings.gT(), Strings.gt()] },
            { Strings.CK(), [Strings.gU(), Strings.gu()] },
            { Strings.Ck(), [Strings.gV(), Strings.gv()] },
            { Strings.CL(), [Strings.gW(), Strings.gw()] },
            { Strings.Cl(), [Strings.gX(), Strings.gx()] },
            { Strings.gY(), [Strings.gy(), Strings.gZ()] },
            { Strings.gz(), [Strings.HA(), Strings.Ha()] },
            { Strings.HB(), [Strings.Hb(), Strings.HC()] },
            { Strings.CO(), [Strings.Hc(), Strings.HD()] },
            { Strings.Co(), [Strings.Hd(), Strings.HE()] },
            { Strings.CP(), [Strings.He(), Strings.HF()] },
            { Strings.Cp(), [Strings.Hf(), Strings.HG()] },
            { Strings.Hg(), [Strings.HH(), Strings.Hh()] },
            { Strings.CR(), [Strings.HI(), Strings.Hi()] },
            { Strings.HJ(), [Strings.Hj(), Strings.HK()] },
            { Strings.Cs(), [Strings.Hk(), Strings.HL()] },
            { Strings.Hl(), [Strings.HM(), Strings.Hm()] },
            { Strings.Dw(), [Strings.HN(), Strings.Hn()] },
            { Strings.DW(), [Strings.HO(), Strings.Ho()] },
            { Strings.HP(), [Strings.Hp(), Strings.HQ()] },
            { Strings.Hq(), [Strings.HR(), Strings.Hr()] },
            { Strings.HS(), [Strings.Hs(), Strings.HT()] },
            { Strings.di(), [Strings.Ht(), Strings.HU()] },
            { Strings.Hu(), [Strings.HV(), Strings.Hv()] },
            { Strings.HW(), [Strings.Hw(), Strings.HX()] },
            { Strings.df(), [Strings.Hx(), Strings.HY()] },
            { Strings.dF(), [Strings.Hy(), Strings.HZ()] },
            { Strings.de(), [Strings.Hz(), Strings.hA()] },
            { Strings.dg(), [Strings.ha(), Strings.hB()] },
            { Strings.hb(), [Strings.hC(), Strings.hc()] },
            { Strings.dG(), [Strings.hD(), Strings.hd()] },
            { Strings.hE(), [Strings.he(), Strings.hF()] },
            { Strings.hf(), [Strings.hG(), Strings.hg()] },
            { Strings.hH(), [Strings.hh(), Strings.hI()] },
            { Strings.hi(), [Strings.hJ(), Strings.hj()] },
            { Strings.hK(), [Strings.hk(), Strings.hL()] },
            { Strings.hl(), [Strings.hM(), Strings.hm()] },
            { Strings.hN(), [Strings.hn(), Strings.hO()] },
            { Strings.ho(), [Strings.hP(), Strings.hp()] },
            { Strings.hQ(), [Strings.hq(), Strings.hR()] },
            { Strings.hr(), [Strings.hS(), Strings.hs()] },
            { Strings.hT(), [Strings.ht(), Strings.hU()] },
            { Strings.hu(), [Strings.hV(), Strings.hv()] },
            { Strings.hW(), [Strings.hw(), Strings.hX()] },
            { Strings.hx(), [Strings.hY(), Strings.hy()] },
            { Strings.Ct(), [Strings.hZ(), Strings.hz()] },
            { Strings.CU(), [Strings.IA(), Strings.Ia()] },
            { Strings.IB(), [Strings.Ib(), Strings.IC()] },
            { Strings.ce(), [Strings.Ic(), Strings.ID()] },
            { Strings.Id(), [Strings.IE(), Strings.Ie()] },
            { Strings.IF(), [Strings.If(), Strings.IG()] },
            { Strings.Ig(), [Strings.IH(), Strings.Ih()] },
            { Strings.II(), [Strings.Ii(), Strings.IJ()] },
            { Strings.Ij(), [Strings.IK(), Strings.Ik()] },
            { Strings.IL(), [Strings.Il(), Strings.Il()] },
            { Strings.IM(), [Strings.Im(), Strings.IN()] },
            { Strings.In(), [Strings.IO(), Strings.Io()] },
            { Strings.IP(), [Strings.Ip(), Strings.IQ()] },
            { Strings.Iq(), [Strings.IR(), Strings.Ir()] },
            { Strings.IS(), [Strings.Is(), Strings.IT()] },
            { Strings.It(), [Strings.IU(), Strings.Iu()] },
            { Strings.IV(), [Strings.Iv(), Strings.IW()] },
            { Strings.Iw(), [Strings.IX(), Strings.Ix()] },
            { Strings.IY(), [Strings.Iy(), Strings.IZ()] },
            { Strings.Iz(), [Strings.iA(), Strings.ia()] },
            { Strings.iB(), [Strings.ib(), Strings.iC()] },
            { Strings.ic(), [Strings.iD(), Strings.id()] },
            { Strings.iE(), [Strings.ie(), Strings.iF()] },
            { Strings.@if(), [Strings.iG(), Strings.ig()] },
            { Strings.iH(), [Strings.ih(), Strings.iI()] },
            { Strings.ii(), [Strings.iJ(), Strings.ij()] },
            { Strings.iK(), [Strings.ik(), Strings.iL()] },
            { Strings.il(), [Strings.iM(), Strings.im()] },
            { Strings.iN(), [Strings.@in(), Strings.iO()] },
            { Strings.io(), [Strings.@in(), Strings.iP()] },
            { Strings.ip(), [Strings.iQ(), Strings.iq()] },
            { Strings.iR(), [Strings.ir(), Strings.iS()] },
            { Strings.@is(), [Strings.iT(), Strings.it()] },
            { Strings.iU(), [Strings.iu(), Strings.iV()] },
            { Strings.iv(), [Strings.iW(), Strings.iw()] },
            { Strings.iX(), [Strings.ix(), Strings.iY()] },
            { Strings.iy(), [Strings.iZ(), Strings.iz()] },
            { Strings.JA(), [Strings.Ja(), Strings.JB()] },
            { Strings.Jb(), [Strings.JC(), Strings.Jc()] },
            { Strings.cG(), [Strings.JD(), Strings.Jd()] },
            { Strings.JE(), [Strings.Je(), Strings.JF()] },
            { Strings.cF(), [Strings.Jf(), Strings.JG()] },
            { Strings.Jg(), [Strings.JH(), Strings.Jh()] },
            { Strings.JI(), [Strings.Ji(), Strings.JJ()] },
            { Strings.cP(), [Strings.Jj(), Strings.JK()] },
            { Strings.Jk(), [Strings.JL(), Strings.Jl()] },
            { Strings.DO(), [Strings.JM(), Strings.Jm()] },
            { Strings.Do(), [Strings.JN(), Strings.Jn()] },
            { Strings.DP(), [Strings.JO(), Strings.Jo()] },
            { Strings.JP(), [Strings.Jp(), Strings.JQ()] },
            { Strings.Ds(), [Strings.Jq(), Strings.JR()] },
            { Strings.DS(), [Strings.Jr(), Strings.JS()] },
            { Strings.Dt(), [Strings.Js(), Strings.JT()] },
            { Strings.Jt(), [Strings.JU(), Strings.Ju()] },
            { Strings.JV(), [Strings.hw(), Strings.Jv()] },
            { Strings.JW(), [Strings.Jw(), Strings.JX()] },
            { Strings.Jx(), [Strings.JY(), Strings.Jy()] },
            { Strings.JZ(), [Strings.Jz(), Strings.jA()] },
            { Strings.ja(), [Strings.jB(), Strings.jb()] },
            { Strings.jC(), [Strings.jc(), Strings.jD()] },
            { Strings.jd(), [Strings.jE(), Strings.je()] },
            { Strings.jF(), [Strings.jf(), Strings.jG()] },
            { Strings.jg(), [Strings.jH(), Strings.jh()] },
            { Strings.jI(), [Strings.ji(), Strings.jJ()] },
            { Strings.jj(), [Strings.jK(), Strings.jk()] },
            { Strings.jL(), [Strings.jl(), Strings.jM()] },
            { Strings.jm(), [Strings.jN(), Strings.jn()] },
            { Strings.jO(), [Strings.jo(), Strings.jP()] },
            { Strings.jp(), [Strings.jQ(), Strings.jq()] },
            { Strings.jR(), [Strings.jr(), Strings.jS()] },
            { Strings.js(), [Strings.jT(), Strings.jt()] },
            { Strings.jU(), [Strings.ju(), Strings.jV()] },
            { Strings.jv(), [Strings.jW(), Strings.jw()] },
            { Strings.jX(), [Strings.jx(), Strings.jY()] },
            { Strings.jy(), [Strings.jZ(), Strings.jz()] },
            { Strings.KA(), [Strings.Ka(), Strings.KB()] },
            { Strings.Kb(), [Strings.KC(), Strings.Kc()] },
            { Strings.KD(), [Strings.Kd(), Strings.KE()] },
            { Strings.Ke(), [Strings.KF(), Strings.Kf()] },
            { Strings.KG(), [Strings.Kg(), Strings.KH()] },
            { Strings.Kh(), [Strings.KI(), Strings.Ki()] },
            { Strings.KJ(), [Strings.Kj(), Strings.KK()] },
            { Strings.Kk(), [Strings.KL(), Strings.Kl()] },
            { Strings.KM(), [Strings.Km(), Strings.KN()] },
            { Strings.Kn(), [Strings.KO(), Strings.Ko()] },
            { Strings.KP(), [Strings.Kp(), Strings.KQ()] },
            { Strings.Kq(), [Strings.KR(), Strings.Kr()] },
            { Strings.KS(), [Strings.Ks(), Strings.KT()] },
            { Strings.Kt(), [Strings.KU(), Strings.Ku()] },
            { Strings.KV(), [Strings.Kv(), Strings.KW()] },
            { Strings.Kw(), [Strings.KX(), Strings.Kx()] },
            { Strings.KY(), [Strings.Ky(), Strings.KZ()] },
            { Strings.Kz(), [Strings.kA(), Strings.ka()] },
            { Strings.kB(), [Strings.kb(), Strings.kC()] },
            { Strings.kc(), [Strings.kD(), Strings.kd()] },
            { Strings.kE(), [Strings.ke(), Strings.kF()] },
            { Strings.kf(), [Strings.kG(), Strings.kg()] },
            { Strings.kH(), [Strings.kh(), Strings.kI()] },
            { Strings.ki(), [Strings.kJ(), Strings.kj()] },
            { Strings.kK(), [Strings.kk(), Strings.kL()] },
            { Strings.kl(), [Strings.kM(), Strings.km()] },
            { Strings.kN(), [Strings.kn(), Strings.kO()] },
            { Strings.ko(), [Strings.kP(), Strings.kp()] },
            { Strings.kQ(), [Strings.kq(), Strings.kR()] },
            { Strings.Ep(), [Strings.kr(), Strings.kS()] },
            { Strings.EP(), [Strings.ks(), Strings.kT()] },
            { Strings.kt(), [Strings.kU(), Strings.ku()] },
            { Strings.kV(), [Strings.kv(), Strings.kW()] },
            { Strings.kw(), [Strings.kX(), Strings.kx()] },
            { Strings.kY(), [Strings.ky(), Strings.kZ()] },
            { Strings.kz(), [Strings.LA(), Strings.La()] },
            { Strings.LB(), [Strings.Lb(), Strings.LC()] },
            { Strings.Lc(), [Strings.LD(), Strings.Ld()] },
            { Strings.LE(), [Strings.Le(), Strings.LF()] },
            { Strings.Lf(), [Strings.LG(), Strings.Lg()] },
            { Strings.LH(), [Strings.Lh(), Strings.LI()] },
            { Strings.Li(), [Strings.LJ(), Strings.Lj()] },
            { Strings.LK(), [Strings.kD(), Strings.Lk()] },
            { Strings.LL(), [Strings.Ll(), Strings.LM()] },
            { Strings.Lm(), [Strings.LN(), Strings.Ln()] },
            { Strings.LO(), [Strings.Lo(), Strings.LP()] },
            { Strings.Lp(), [Strings.LQ(), Strings.Lq()] },
            { Strings.LR(), [Strings.Lr(), Strings.LS()] },
            { Strings.Ls(), [Strings.LT(), Strings.Lt()] },
            { Strings.LU(), [Strings.Lu(), Strings.LV()] },
            { Strings.Lv(), [Strings.LW(), Strings.Lw()] },
            { Strings.LX(), [Strings.Lx(), Strings.LY()] },
            { Strings.Ly(), [Strings.LZ(), Strings.Lz()] },
            { Strings.lA(), [Strings.la(), Strings.lB()] },
            { Strings.lb(), [Strings.lC(), Strings.lc()] },
            { Strings.lD(), [Strings.ld(), Strings.lE()] },
            { Strings.le(), [Strings.lF(), Strings.lf()] },
            { Strings.lG(), [Strings.lg(), Strings.lH()] },
            { Strings.lh(), [Strings.lI(), Strings.li()] },
            { Strings.lJ(), [Strings.lj(), Strings.lK()] },
            { Strings.lk(), [Strings.lL(), Strings.ll()] },
            { Strings.lM(), [Strings.lm(), Strings.lN()] },
            { Strings.ln(), [Strings.lO(), Strings.lo()] },
            { Strings.lP(), [Strings.lp(), Strings.lQ()] },
            { Strings.lq(), [Strings.lR(), Strings.lr()] },
            { Strings.lS(), [Strings.ls(), Strings.lT()] },
            { Strings.lt(), [Strings.lU(), Strings.lu()] },
            { Strings.lV(), [Strings.lv(), Strings.lW()] },
            { Strings.lw(), [Strings.lX(), Strings.lx()] },
            { Strings.lY(), [Strings.ly(), Strings.lZ()] },
            { Strings.lz(), [Strings.MA(), Strings.Ma()] },
            { Strings.MB(), [Strings.Mb(), Strings.MC()] },
            { Strings.Mc(), [Strings.MD(), Strings.Md()] },
            { Strings.ME(), [Strings.Me(), Strings.MF()] },
            { Strings.Mf(), [Strings.MG(), Strings.MG()] },
            { Strings.Mg(), [Strings.MH(), Strings.Mh()] },
            { Strings.MI(), [Strings.Mi(), Strings.MJ()] },
            { Strings.Mj(), [Strings.MK(), Strings.Mk()] },
            { Strings.ML(), [Strings.Ml(), Strings.MM()] },
            { Strings.Mm(), [Strings.MN(), Strings.Mn()] },
            { Strings.MO(), [Strings.Mo(), Strings.MP()] },
            { Strings.Mp(), [Strings.MQ(), Strings.Mq()] },
            { Strings.MR(), [Strings.Mr(), Strings.MS()] },
            { Strings.Ms(), [Strings.MT(), Strings.Mt()] },
            { Strings.MU(), [Strings.Mu(), Strings.MV()] },
            { Strings.Mv(), [Strings.MW(), Strings.Mw()] },
            { Strings.MX(), [Strings.Mx(), Strings.MY()] },
            { Strings.My(), [Strings.MZ(), Strings.Mz()] },
            { Strings.mA(), [Strings.ma(), Strings.mB()] },
            { Strings.mb(), [Strings.mC(), Strings.mc()] },
            { Strings.mD(), [Strings.md(), Strings.mE()] },
            { Strings.me(), [Strings.mF(), Strings.mf()] },
            { Strings.mG(), [Strings.mg(), Strings.mH()] },
            { Strings.mh(), [Strings.mI(), Strings.mi()] },
            { Strings.mJ(), [Strings.mj(), Strings.mK()] },
            { Strings.mk(), [Strings.mL(), Strings.ml()] },
            { Strings.mM(), [Strings.mm(), Strings.mN()] },
            { Strings.mn(), [Strings.mO(), Strings.mo()] },
            { Strings.mP(), [Strings.mp(), Strings.mQ()] },
            { Strings.mq(), [Strings.mR(), Strings.mr()] },
            { Strings.mS(), [Strings.ms(), Strings.mT()] },
            { Strings.mt(), [Strings.mU(), Strings.mu()] },
            { Strings.mV(), [Strings.mv(), Strings.mW()] },
            { Strings.mw(), [Strings.mX(), Strings.mx()] },
            { Strings.mY(), [Strings.my(), Strings.mZ()] },
            { Strings.mz(), [Strings.NA(), Strings.Na()] },
            { Strings.NB(), [Strings.Nb(), Strings.NC()] },
            { Strings.Nc(), [Strings.ND(), Strings.Nd()] },
            { Strings.NE(), [Strings.Ne(), Strings.NF()] },
            { Strings.Nf(), [Strings.NG(), Strings.Ng()] },
            { Strings.NH(), [Strings.Nh(), Strings.NI()] },
            { Strings.Ni(), [Strings.NJ(), Strings.Nj()] },
            { Strings.NK(), [Strings.Nk(), Strings.NL()] },
            { Strings.Nl(), [Strings.NM(), Strings.Nm()] },
            { Strings.NN(), [Strings.Nn(), Strings.NO()] },
            { Strings.No(), [Strings.NP(), Strings.Np()] },
            { Strings.NQ(), [Strings.Nq(), Strings.NR()] },
            { Strings.Nr(), [Strings.NS(), Strings.Ns()] },
            { Strings.NT(), [Strings.Nt(), Strings.NU()] },
            { Strings.Nu(), [Strings.NV(), Strings.Nv()] },
            { Strings.NW(), [Strings.Nw(), Strings.NX()] },
            { Strings.Nx(), [Strings.NY(), Strings.Ny()] },
            { Strings.NZ(), [Strings.Nz(), Strings.nA()] },
            { Strings.na(), [Strings.nB(), Strings.nb()] },
            { Strings.nC(), [Strings.nc(), Strings.nD()] },
            { Strings.nd(), [Strings.nE(), Strings.ne()] },
            { Strings.nF(), [Strings.nf(), Strings.nG()] },
            { Strings.ng(), [Strings.nH(), Strings.nh()] },
            { Strings.nI(), [Strings.ni(), Strings.nJ()] },
            { Strings.nj(), [Strings.nK(), Strings.nk()] },
            { Strings.nL(), [Strings.nl(), Strings.nM()] },
            { Strings.nm(), [Strings.nN(), Strings.nn()] },
            { Strings.nO(), [Strings.no(), Strings.nP()] },
            { Strings.np(), [Strings.nQ(), Strings.nq()] },
            { Strings.nR(), [Strings.mj(), Strings.nr()] },
            { Strings.nS(), [Strings.ns(), Strings.nT()] },
            { Strings.nt(), [Strings.nU(), Strings.nu()] },
            { Strings.nV(), [Strings.nv(), Strings.nW()] },
            { Strings.nw(), [Strings.nX(), Strings.nx()] },
            { Strings.nY(), [Strings.ny(), Strings.nZ()] },
            { Strings.nz(), [Strings.OA(), Strings.Oa()] },
            { Strings.OB(), [Strings.Ob(), Strings.OC()] },
            { Strings.Oc(), [Strings.MA(), Strings.OD()] },
            { Strings.Od(), [Strings.OE(), Strings.Oe()] },
            { Strings.OF(), [Strings.Of(), Strings.OG()] },
            { Strings.Og(), [Strings.OH(), Strings.Oh()] },
            { Strings.OI(), [Strings.Oi(), Strings.OJ()] },
            { Strings.Oj(), [Strings.OK(), Strings.Ok()] },
            { Strings.OL(), [Strings.Ol(), Strings.OM()] },
            { Strings.Om(), [Strings.ON(), Strings.On()] },
            { Strings.OO(), [Strings.Oo(), Strings.OP()] },
            { Strings.Op(), [Strings.OQ(), Strings.Oq()] },
            { Strings.OR(), [Strings.Or(), Strings.OS()] },
            { Strings.Os(), [Strings.OT(), Strings.Ot()] },
            { Strings.OU(), [Strings.Ou(), Strings.OV()] },
            { Strings.Ov(), [Strings.OW(), Strings.Ow()] },
            { Strings.OX(), [Strings.Ox(), Strings.OY()] },
            { Strings.Oy(), [Strings.OZ(), Strings.Oz()] },
            { Strings.oA(), [Strings.oa(), Strings.oB()] },
            { Strings.ob(), [Strings.oC(), Strings.oc()] },
            { Strings.oD(), [Strings.od(), Strings.oE()] },
            { Strings.oe(), [Strings.oF(), Strings.of()] },
            { Strings.oG(), [Strings.og(), Strings.oH()] },
            { Strings.oh(), [Strings.oI(), Strings.oi()] },
            { Strings.oJ(), [Strings.oj(), Strings.oK()] },
            { Strings.ok(), [Strings.oL(), Strings.ol()] },
            { Strings.oM(), [Strings.om(), Strings.oN()] },
            { Strings.on(), [Strings.oO(), Strings.oo()] },
            { Strings.oP(), [Strings.op(), Strings.oQ()] },
            { Strings.oq(), [Strings.oR(), Strings.@or()] },
            { Strings.oS(), [Strings.os(), Strings.oT()] },
            { Strings.ot(), [Strings.oU(), Strings.ou()] },
            { Strings.oV(), [Strings.ov(), Strings.oW()] },
            { Strings.ow(), [Strings.oX(), Strings.ox()] },
            { Strings.oY(), [Strings.oy(), Strings.oZ()] },
            { Strings.oz(), [Strings.PA(), Strings.Pa()] },
            { Strings.PB(), [Strings.Pb(), Strings.PC()] },
            { Strings.Pc(), [Strings.PD(), Strings.Pd()] },
            { Strings.PE(), [Strings.Pe(), Strings.PF()] },
            { Strings.Pf(), [Strings.PG(), Strings.Pg()] },
            { Strings.PH(), [Strings.Ph(), Strings.PI()] },
            { Strings.Pi(), [Strings.PJ(), Strings.Pj()] },
            { Strings.PK(), [Strings.Pk(), Strings.PL()] },
            { Strings.Pl(), [Strings.PM(), Strings.Pm()] },
            { Strings.PN(), [Strings.Pn(), Strings.PO()] },
            { Strings.Po(), [Strings.PP(), Strings.Pp()] },
            { Strings.PQ(), [Strings.Pq(), Strings.PR()] },
            { Strings.Pr(), [Strings.PS(), Strings.Ps()] },
            { Strings.PT(), [Strings.Pt(), Strings.PU()] },
            { Strings.Pu(), [Strings.PV(), Strings.Pv()] },
            { Strings.PW(), [Strings.Pw(), Strings.PX()] },
            { Strings.Px(), [Strings.PY(), Strings.Py()] },
            { Strings.PZ(), [Strings.Pz(), Strings.pA()] },
            { Strings.pa(), [Strings.pB(), Strings.pb()] },
            { Strings.pC(), [Strings.pc(), Strings.pD()] },
            { Strings.pd(), [Strings.pE(), Strings.pe()] },
            { Strings.pF(), [Strings.pf(), Strings.pG()] },
            { Strings.pg(), [Strings.pH(), Strings.ph()] },
            { Strings.pI(), [Strings.pi(), Strings.pJ()] },
            { Strings.pj(), [Strings.pK(), Strings.pk()] },
            { Strings.pL(), [Strings.pl(), Strings.pM()] },
            { Strings.pm(), [Strings.pN(), Strings.pn()] },
            { Strings.pO(), [Strings.po(), Strings.pP()] },
            { Strings.pp(), [Strings.pQ(), Strings.pq()] },
            { Strings.pR(), [Strings.pr(), Strings.pS()] },
            { Strings.ps(), [Strings.pT(), Strings.pt()] },
            { Strings.pU(), [Strings.pu(), Strings.pV()] },
            { Strings.pv(), [Strings.pW(), Strings.pw()] },
            { Strings.pX(), [Strings.px(), Strings.pY()] },
            { Strings.py(), [Strings.pZ(), Strings.pz()] },
            { Strings.QA(), [Strings.Qa(), Strings.QB()] },
            { Strings.Qb(), [Strings.QC(), Strings.Qc()] },
            { Strings.QD(), [Strings.Qd(), Strings.QE()] },
            { Strings.Qe(), [Strings.QF(), Strings.Qf()] },
            { Strings.QG(), [Strings.Qg(), Strings.QH()] },
            { Strings.Qh(), [Strings.QI(), Strings.Qi()] },
            { Strings.QJ(), [Strings.Qj(), Strings.QK()] },
            { Strings.Qk(), [Strings.QL(), Strings.Ql()] },
            { Strings.QM(), [Strings.Qm(), Strings.QN()] },
            { Strings.Qn(), [Strings.QO(), Strings.Qo()] },
            { Strings.QP(), [Strings.Qp(), Strings.QQ()] },
            { Strings.Qq(), [Strings.QR(), Strings.Qr()] },
            { Strings.QS(), [Strings.Qs(), Strings.QT()] },
            { Strings.Qt(), [Strings.QU(), Strings.Qu()] },
            { Strings.QV(), [Strings.Qv(), Strings.QW()] },
            { Strings.Qw(), [Strings.QX(), Strings.Qx()] },
            { Strings.QY(), [Strings.Qy(), Strings.QZ()] },
            { Strings.Qz(), [Strings.qA(), Strings.qa()] },
            { Strings.qB(), [Strings.qb(), Strings.qC()] },
            { Strings.qc(), [Strings.qD(), Strings.qd()] },
            { Strings.qE(), [Strings.qe(), Strings.qF()] },
            { Strings.qf(), [Strings.qG(), Strings.qg()] },
            { Strings.qH(), [Strings.qh(), Strings.qI()] },
            { Strings.qi(), [Strings.qJ(), Strings.qj()] },
            { Strings.qK(), [Strings.qk(), Strings.qL()] },
            { Strings.ql(), [Strings.qM(), Strings.qm()] },
            { Strings.qN(), [Strings.qn(), Strings.qO()] },
            { Strings.qo(), [Strings.qP(), Strings.qp()] },
            { Strings.qQ(), [Strings.qq(), Strings.qR()] },
            { Strings.qr(), [Strings.qS(), Strings.qs()] },
            { Strings.qT(), [Strings.qt(), Strings.qU()] },
            { Strings.qu(), [Strings.qV(), Strings.qv()] },
            { Strings.qW(), [Strings.qw(), Strings.qX()] },
            { Strings.qx(), [Strings.qY(), Strings.qy()] },
            { Strings.qZ(), [Strings.qz(), Strings.RA()] },
            { Strings.Ra(), [Strings.RB(), Strings.Rb()] },
            { Strings.RC(), [Strings.Rc(), Strings.RD()] },
            { Strings.Rd(), [Strings.RE(), Strings.Re()] },
            { Strings.RF(), [Strings.Rf(), Strings.RG()] },
            { Strings.Rg(), [Strings.RH(), Strings.Rh()] },
            { Strings.RI(), [Strings.Ri(), Strings.RJ()] },
            { Strings.Rj(), [Strings.RK(), Strings.Rk()] },
            { Strings.RL(), [Strings.Rl(), Strings.RM()] },
            { Strings.Rm(), [Strings.RN(), Strings.Rn()] },
            { Strings.RO(), [Strings.Ro(), Strings.RP()] },
            { Strings.Rp(), [Strings.RQ(), Strings.Rq()] },
            { Strings.RR(), [Strings.Rr(), Strings.RS()] },
            { Strings.Rs(), [Strings.RT(), Strings.Rt()] },
            { Strings.RU(), [Strings.Ru(), Strings.RV()] },
            { Strings.Rv(), [Strings.RW(), Strings.Rw()] },
            { Strings.RX(), [Strings.Rx(), Strings.RY()] },
            { Strings.Ry(), [Strings.RZ(), Strings.Rz()] },
            { Strings.rA(), [Strings.ra(), Strings.rB()] },
            { Strings.rb(), [Strings.rC(), Strings.rc()] },
            { Strings.rD(), [Strings.rd(), Strings.rE()] },
            { Strings.re(), [Strings.rF(), Strings.rf()] },
            { Strings.rG(), [Strings.rg(), Strings.rH()] },
            { Strings.rh(), [Strings.rI(), Strings.ri()] },
            { Strings.rJ(), [Strings.Hw(), Strings.rj()] },
            { Strings.rK(), [Strings.rk(), Strings.rL()] },
            { Strings.rl(), [Strings.Ll(), Strings.rM()] },
            { Strings.rm(), [Strings.rN(), Strings.rn()] },
            { Strings.rO(), [Strings.ro(), Strings.rP()] },
            { Strings.rp(), [Strings.rQ(), Strings.rq()] },
            { Strings.rR(), [Strings.rr(), Strings.rS()] },
            { Strings.rs(), [Strings.rT(), Strings.rt()] },
            { Strings.rU(), [Strings.ru(), Strings.rV()] },
            { Strings.rv(), [Strings.rW(), Strings.rw()] },
            { Strings.rX(), [Strings.rx(), Strings.rY()] },
            { Strings.ry(), [Strings.rZ(), Strings.rz()] },
            { Strings.SA(), [Strings.Sa(), Strings.SB()] },
            { Strings.Sb(), [Strings.SC(), Strings.Sc()] },
            { Strings.SD(), [Strings.Sd(), Strings.SE()] },
            { Strings.Se(), [Strings.SF(), Strings.Sf()] },
            { Strings.SG(), [Strings.Sg(), Strings.SH()] },
            { Strings.Sh(), [Strings.SI(), Strings.Si()] },
            { Strings.SJ(), [Strings.Sj(), Strings.SK()] },
            { Strings.Sk(), [Strings.SL(), Strings.Sl()] },
            { Strings.SM(), [Strings.Sm(), Strings.SN()] },
            { Strings.Sn(), [Strings.SO(), Strings.So()] },
            { Strings.SP(), [Strings.Sp(), Strings.SQ()] },
            { Strings.Sq(), [Strings.SR(), Strings.Sr()] },
            { Strings.SS(), [Strings.Ss(), Strings.ST()] },
            { Strings.St(), [Strings.SU(), Strings.Su()] },
            { Strings.SV(), [Strings.Sv(), Strings.SW()] },
            { Strings.Sw(), [Strings.SX(), Strings.Sx()] },
            { Strings.SY(), [Strings.Sy(), Strings.SZ()] },
            { Strings.Sz(), [Strings.sA(), Strings.sa()] },
            { Strings.sB(), [Strings.sb(), Strings.sC()] },
            { Strings.sc(), [Strings.sD(), Strings.sd()] },
            { Strings.sE(), [Strings.se(), Strings.sF()] },
            { Strings.sf(), [Strings.sG(), Strings.sg()] },
            { Strings.sH(), [Strings.sh(), Strings.sI()] },
            { Strings.si(), [Strings.sJ(), Strings.sj()] },
            { Strings.sK(), [Strings.sk(), Strings.sL()] },
            { Strings.sl(), [Strings.sM(), Strings.sm()] },
            { Strings.sN(), [Strings.sn(), Strings.sO()] },
            { Strings.so(), [Strings.sP(), Strings.sp()] },
            { Strings.sQ(), [Strings.sq(), Strings.sR()] },
            { Strings.sr(), [Strings.sS(), Strings.ss()] },
            { Strings.sT(), [Strings.st(), Strings.sU()] },
            { Strings.su(), [Strings.sV(), Strings.sv()] },
            { Strings.sW(), [Strings.sw(), Strings.sX()] },
            { Strings.sx(), [Strings.sY(), Strings.sy()] },
            { Strings.sZ(), [Strings.sz(), Strings.TA()] },
            { Strings.Ta(), [Strings.TB(), Strings.Tb()] },
            { Strings.TC(), [Strings.Tc(), Strings.TD()] },
            { Strings.Td(), [Strings.TE(), Strings.Te()] },
            { Strings.TF(), [Strings.Tf(), Strings.TG()] },
            { Strings.Tg(), [Strings.TH(), Strings.Th()] },
            { Strings.TI(), [Strings.Ti(), Strings.TJ()] },
            { Strings.Tj(), [Strings.TK(), Strings.Tk()] },
            { Strings.TL(), [Strings.Tl(), Strings.TM()] },
            { Strings.Tm(), [Strings.TN(), Strings.Tn()] },
            { Strings.TO(), [Strings.To(), Strings.TP()] },
            { Strings.Tp(), [Strings.TQ(), Strings.Tq()] },
            { Strings.TR(), [Strings.Tr(), Strings.TS()] },
            { Strings.Ts(), [Strings.mj(), Strings.TT()] },
            { Strings.Tt(), [Strings.TU(), Strings.Tu()] },
            { Strings.TV(), [Strings.Tv(), Strings.TW()] },
            { Strings.Tw(), [Strings.TX(), Strings.Tx()] },
            { Strings.TY(), [Strings.Ty(), Strings.TZ()] },
            { Strings.Tz(), [Strings.tA(), Strings.ta()] },
            { Strings.tB(), [Strings.tb(), Strings.tC()] },
            { Strings.tc(), [Strings.tD(), Strings.td()] },
            { Strings.tE(), [Strings.te(), Strings.tF()] },
            { Strings.tf(), [Strings.tG(), Strings.tg()] },
            { Strings.tH(), [Strings.th(), Strings.tI()] },
            { Strings.ti(), [Strings.tJ(), Strings.tj()] },
            { Strings.tK(), [Strings.tk(), Strings.tL()] },
            { Strings.tl(), [Strings.tM(), Strings.tm()] },
            { Strings.tN(), [Strings.tn(), Strings.tO()] },
            { Strings.to(), [Strings.tP(), Strings.tp()] },
            { Strings.tQ(), [Strings.tq(), Strings.tR()] },
            { Strings.tr(), [Strings.tS(), Strings.ts()] },
            { Strings.tT(), [Strings.tt(), Strings.tU()] },
            { Strings.tu(), [Strings.tV(), Strings.tv()] },
            { Strings.tW(), [Strings.tw(), Strings.tX()] },
            { Strings.tx(), [Strings.tY(), Strings.ty()] },
            { Strings.tZ(), [Strings.tz(), Strings.UA()] },
            { Strings.Ua(), [Strings.UB(), Strings.Ub()] },
            { Strings.UC(), [Strings.Uc(), Strings.UD()] },
            { Strings.Ud(), [Strings.UE(), Strings.Ue()] },
            { Strings.UF(), [Strings.Uf(), Strings.UG()] },
            { Strings.Ug(), [Strings.UH(), Strings.Uh()] },
            { Strings.UI(), [Strings.Ui(), Strings.UJ()] },
            { Strings.Uj(), [Strings.UK(), Strings.Uk()] },
            { Strings.UL(), [Strings.Ul(), Strings.UM()] },
            { Strings.Um(), [Strings.UN(), Strings.Un()] },
            { Strings.UO(), [Strings.qh(), Strings.Uo()] },
            { Strings.UP(), [Strings.UB(), Strings.Up()] },
            { Strings.UQ(), [Strings.Uq(), Strings.UR()] },
            { Strings.Ur(), [Strings.US(), Strings.Us()] },
            { Strings.UT(), [Strings.Ut(), Strings.UU()] },
            { Strings.Uu(), [Strings.UV(), Strings.Uv()] },
            { Strings.UW(), [Strings.Uw(), Strings.UX()] },
            { Strings.Ux(), [Strings.UY(), Strings.Uy()] },
            { Strings.UZ(), [Strings.Pk(), Strings.PL()] },
            { Strings.Uz(), [Strings.uA(), Strings.ua()] },
            { Strings.uB(), [Strings.eX(), Strings.ub()] },
            { Strings.uC(), [Strings.uc(), Strings.uD()] },
            { Strings.ud(), [Strings.uE(), Strings.ue()] },
            { Strings.uF(), [Strings.uf(), Strings.uG()] },
            { Strings.ug(), [Strings.uH(), Strings.uh()] },
            { Strings.uI(), [Strings.ui(), Strings.uJ()] },
            { Strings.uj(), [Strings.uK(), Strings.uk()] },
            { Strings.uL(), [Strings.ul(), Strings.uM()] },
            { Strings.um(), [Strings.uN(), Strings.un()] },
            { Strings.uO(), [Strings.qJ(), Strings.uo()] },
            { Strings.uP(), [Strings.ey(), Strings.eZ()] },
            { Strings.up(), [Strings.tk(), Strings.uQ()] },
            { Strings.aX(), [Strings.uq(), Strings.uR()] },
            { Strings.ax(), [Strings.ur(), Strings.uS()] },
            { Strings.ay(), [Strings.us(), Strings.uT()] },
            { Strings.ut(), [Strings.uU(), Strings.uu()] },
            { Strings.uV(), [Strings.uv(), Strings.uW()] },
            { Strings.uw(), [Strings.uX(), Strings.ux()] },
            { Strings.uY(), [Strings.uy(), Strings.uZ()] },
            { Strings.uz(), [Strings.VA(), Strings.Va()] },
            { Strings.VB(), [Strings.Vb(), Strings.VC()] },
            { Strings.Vc(), [Strings.VD(), Strings.Vd()] },
            { Strings.VE(), [Strings.Ve(), Strings.VF()] },
            { Strings.dq(), [Strings.Vf(), Strings.VG()] },
            { Strings.Vg(), [Strings.VH(), Strings.Vh()] },
            { Strings.VI(), [Strings.Vi(), Strings.VJ()] },
            { Strings.Vj(), [Strings.VK(), Strings.Vk()] },
            { Strings.VL(), [Strings.Vl(), Strings.VM()] },
            { Strings.Vm(), [Strings.VN(), Strings.Vn()] },
            { Strings.VO(), [Strings.Vo(), Strings.VP()] },
            { Strings.Vp(), [Strings.VQ(), Strings.Vq()] },
            { Strings.VR(), [Strings.Vr(), Strings.VS()] },
            { Strings.Vs(), [Strings.VT(), Strings.Vt()] },
            { Strings.VU(), [Strings.Vu(), Strings.VV()] },
            { Strings.Vv(), [Strings.VW(), Strings.Vw()] },
            { Strings.cD(), [Strings.VX(), Strings.Vx()] },
            { Strings.VY(), [Strings.Vy(), Strings.VZ()] },
            { Strings.dp(), [Strings.Vz(), Strings.vA()] },
            { Strings.va(), [Strings.vB(), Strings.vb()] },
            { Strings.vC(), [Strings.vc(), Strings.vD()] },
            { Strings.vd(), [Strings.vE(), Strings.ve()] },
            { Strings.vF(), [Strings.vf(), Strings.vG()] },
            { Strings.cg(), [Strings.vg(), Strings.vH()] },
            { Strings.vh(), [Strings.vI(), Strings.vi()] },
            { Strings.vJ(), [Strings.vj(), Strings.vK()] },
            { Strings.dr(), [Strings.vk(), Strings.vL()] },
            { Strings.dP(), [Strings.vl(), Strings.vM()] },
            { Strings.vm(), [Strings.vN(), Strings.vn()] },
            { Strings.vO(), [Strings.vo(), Strings.vP()] },
            { Strings.vp(), [Strings.vQ(), Strings.vq()] },
            { Strings.vR(), [Strings.vr(), Strings.vS()] },
            { Strings.vs(), [Strings.vT(), Strings.vt()] },
            { Strings.vU(), [Strings.vu(), Strings.vV()] },
        };

        /// <summary>
        /// One compiled template. Pattern matches a whole sentence, Key is its longest literal
        /// piece and is used as a cheap substring prefilter, Weight is the total literal length and
        /// sets the match priority, and Values is the same two-language array as in Translations.
        /// </summary>
        private sealed class TemplateEntry { public Regex Pattern; public string Key; public int Weight; public string[] Values; }
        /// <summary>
        /// Stays null until Templates is first read. It is only read inside cacheLock in Translate,
        /// so the lazy build cannot run on two threads at once.
        /// </summary>
        private static List<TemplateEntry> templates;
        /// <summary>
        /// Selects only the Translations entries whose key contains the separator, builds one
        /// TemplateEntry per entry, and sorts them by descending Weight. A longer, more specific
        /// template is therefore tried before a shorter one that could also match.
        /// OrderByDescending is stable, so templates of equal weight keep their enumeration order.
        /// </summary>
        private static List<TemplateEntry> Templates => templates ?? (templates = [.. Translations.Where(p => p.Key.Contains(Strings.EQ())).Select(p =>
        {
            // StringSplitOptions.None keeps empty pieces, so a key that begins or ends with the
            // separator still yields a piece at that end. A key with two separators always gives
            // three pieces, and the number of pieces decides how the regex is assembled.
            string[] k = p.Key.Split(Strings.EQ(), StringSplitOptions.None);
            // Each literal piece is regex-escaped so punctuation in the source text matches
            // literally. The pieces are joined with the text from Strings.aHk() and wrapped in
            // Strings.aHK() and Strings.aHL(). Translate reads capture groups 1 to n of the result
            // in left-to-right order, so the joiner decides what each embedded phrase captures.
            string escapedKeys = Strings.aHK() + string.Join(Strings.aHk(), k.Select(Regex.Escape)) + Strings.aHL();
            // Singleline lets the pattern span line breaks in the key. Key takes the first longest
            // piece; for example, pieces of lengths 3, 0 and 5 give the 5-character piece as Key
            // and a Weight of 8. If every piece is empty, Key is empty and Translate skips the
            // prefilter for that template.
            return new TemplateEntry { Pattern = new Regex(escapedKeys, RegexOptions.Singleline | RegexOptions.CultureInvariant), Key = k.OrderByDescending(v => v.Length).First(), Weight = k.Sum(v => v.Length), Values = p.Value };
        }).OrderByDescending(v => v.Weight)]);

        /// <summary>
        /// Guards renderCache, cachedLanguage and the lazy Templates build. The exact-match lookup
        /// in Translate runs before the lock because Translations is only read after
        /// initialization.
        /// </summary>
        private static readonly object cacheLock = new object();
        /// <summary>
        /// Maps a source string to its rendered result for the language in cachedLanguage. A string
        /// that no template matched is stored as itself, so later misses also skip the template
        /// scan.
        /// </summary>
        private static readonly Dictionary<string, string> renderCache = new Dictionary<string, string>();
        /// <summary>
        /// Starts at -1, which is never a valid language, so the first locked call always clears
        /// the cache and records the current language.
        /// </summary>
        private static int cachedLanguage = -1;

        /// <summary>
        /// Returns the translation of key for the current language. It first tries an exact table
        /// lookup, then the render cache, then a template scan whose result is cached. A null key,
        /// or the language Lang.Ja, returns the key unchanged. Text that neither the table nor any
        /// template matches comes back unchanged. Only one template is applied, and captured
        /// phrases are translated only by exact lookup, so a phrase that itself needs a template
        /// stays in the source language.
        /// </summary>
        public static string Translate(string key)
        {
            // Reads the Lang property once, so the whole call uses one language even if the
            // setting changes during it.
            Lang lang = Lang;
            // Returns before any lookup, so the source language never touches the cache. A null
            // key also avoids Contains and the regex calls later on.
            if (lang == Lang.Ja || key == null)
            {
                return key;
            }
            // Turns the language into a slot in the value arrays. A language value of 1 reads slot
            // 0 and a value of 2 reads slot 1.
            int i = (int)lang - 1;
            // An exact key, including a template key that appears verbatim, is served straight
            // from the table without taking the lock or using the cache.
            if (Translations.TryGetValue(key, out string[] v))
            {
                return v[i];
            }
            // Everything below runs under one lock, so concurrent callers render one at a time and
            // never see the cache in a half-changed state.
            lock (cacheLock)
            {
                // Cached renderings are valid only for one language. A language switch drops them
                // all before any read, so a stale result in the other language can never be
                // returned.
                if (cachedLanguage != (int)lang)
                {
                    renderCache.Clear();
                    cachedLanguage = (int)lang;
                }
                // A hit returns the text stored earlier, including the unchanged key when no
                // template matched the first time.
                if (renderCache.TryGetValue(key, out string cachedValue))
                {
                    return cachedValue;
                }
                // Stays as the unchanged key unless a template matches. The miss is cached too, so
                // the next call with this key skips the scan.
                string renderedValue = key;
                // Scans the templates in descending weight and stops at the first one whose regex
                // matches, so only the most specific matching template is used.
                foreach (TemplateEntry template in Templates)
                {
                    // Skips a template at once when the input lacks its longest literal piece,
                    // because the regex cannot match without it. An empty Key skips this prefilter
                    // and always goes on to the regex.
                    if (template.Key.Length > 0 && !key.Contains(template.Key))
                    {
                        continue;
                    }
                    // Uses Match rather than IsMatch because the capture groups carry the embedded
                    // phrases.
                    Match match = template.Pattern.Match(key);
                    if (!match.Success)
                    {
                        continue;
                    }
                    // Collects the text of capture groups 1 to n in order. Group 0 is the whole
                    // match and is left out.
                    List<string> replacements = [];
                    // Each captured phrase that exactly matches a table key is replaced by its
                    // translation in slot i. Otherwise it is kept verbatim, so numbers and names
                    // pass through unchanged. For example, two groups capturing a known key and
                    // "12" give the translated key and "12".
                    for (int g = 1; g < match.Groups.Count; g++)
                    {
                        string captured = match.Groups[g].Value;
                        replacements.Add(Translations.TryGetValue(captured, out string[] translated) ? translated[i] : captured);
                    }
                    // Splits the target-language template on the same separator, so the markers in
                    // it are filled in order. The target sentence may place them in a different
                    // position from the source.
                    string[] parts = template.Values[i].Split(Strings.EQ(), StringSplitOptions.None);
                    // Begins with the piece before the first marker. Split always returns at least
                    // one element, so parts[0] exists even when the target has no marker.
                    var sb = new System.Text.StringBuilder(parts[0]);
                    // Appends each marker's replacement followed by the next literal piece.
                    // Replacement n goes into marker n in order. For example, parts [A, B, C] with
                    // replacements [x, y] give AxByC.
                    for (int p = 1; p < parts.Length; p++)
                    {
                        // If the target has more markers than the source captured, the extra
                        // markers receive Strings.aI(). If it has fewer, the surplus replacements
                        // are dropped.
                        sb.Append(p - 1 < replacements.Count ? replacements[p - 1] : Strings.aI()).Append(parts[p]);
                    }
                    // Only the first matching template contributes. Without the break, a lighter
                    // template could overwrite a more specific rendering.
                    renderedValue = sb.ToString();
                    break;
                }
                // Bounds memory by emptying the whole cache rather than evicting single entries.
                // Clearing happens when Count exceeds 4000 before the insert, so the cache holds
                // at most 4001 entries: 4000 grows to 4001, and the next insert clears it and
                // starts again at 1.
                if (renderCache.Count > 4000)
                {
                    renderCache.Clear();
                }
                // Uses the indexer rather than Add, so rewriting a key after a clear cannot throw.
                renderCache[key] = renderedValue;
                return renderedValue;
            }
        }

        /// <summary>
        /// Compiled once from the string table. TranslateWithArguments relies on its group 1 being
        /// an optional run of decimal digits and its group 2 being the marker type.
        /// </summary>
        private static readonly Regex argumentPattern = new Regex(Strings.ES(), RegexOptions.CultureInvariant);

        /// <summary>
        /// Translates key first, so arguments are inserted into the translated text and not into
        /// the source. Each argument marker consumes the next element of args in order. The escape
        /// marker consumes nothing, and a missing argument becomes Strings.aI(). A null key makes
        /// Translate return null, which Regex.Replace rejects with ArgumentNullException.
        /// </summary>
        public static string TranslateWithArguments(string key, params object[] args)
        {
            // The lambda captures this counter, so it advances once per consumed marker across the
            // single Replace pass and keeps the arguments in left-to-right order.
            int k = 0;
            // Every match of argumentPattern in the translated text is rebuilt by the lambda. Text
            // between matches is copied unchanged.
            return argumentPattern.Replace(Translate(key), m =>
            {
                // Group 2 decides how the marker is handled: as the escape, as the fixed-decimal
                // marker, or by default as plain string conversion.
                string marker = m.Groups[2].Value;
                // The escape marker is replaced by the text of Strings.aas() and does not consume
                // an argument, so the arguments that follow keep their positions.
                if (marker == Strings.aas())
                {
                    return Strings.aas();
                }
                // Takes the next argument and advances k only when one remains. Once args runs
                // out, every further marker receives Strings.aI() without throwing. Passing null
                // explicitly for args throws NullReferenceException here on the first non-escape
                // marker.
                bool hasArgument = k < args.Length;
                object value = hasArgument ? args[k++] : Strings.aI();
                if (hasArgument && marker == Strings.DD() && value is System.IConvertible convertible)
                {
                    // Uses the digits captured in group 1 as the number of decimals and defaults
                    // to 6 when group 1 is absent. int.Parse throws on a count too large for an
                    // int.
                    int decimals = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 6;
                    // Formats the value as a double with the format prefix from Strings.aHl() plus
                    // the decimal count and the invariant culture, so the decimal separator does
                    // not depend on the player's locale. A decimal value is widened to double
                    // before formatting, so it may lose precision.
                    return System.Convert.ToDouble(convertible).ToString(Strings.aHl() + decimals.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                }
                // Covers every non-fixed-decimal marker and non-IConvertible values. Uses the
                // invariant culture so numbers and dates render the same on every machine. A null
                // argument becomes an empty string.
                return System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            });
        }
    }
}
